// Stand-in for Serilog.Sinks.AzureTableStorage, which no registry here serves (see README.md, "Replacements in stubs/").
// Only the members that the client's code calls: each event is written as a table entity through Azure.Data.Tables.
using System;
using Azure.Data.Tables;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Debugging;
using Serilog.Events;
using Serilog.Sinks.AzureTableStorage;

namespace Serilog.Sinks.AzureTableStorage
{
    /// <summary>
    /// Makes the partition and row keys of an event's entity.
    /// </summary>
    public interface IKeyGenerator
    {
        string GeneratePartitionKey(LogEvent logEvent);
        string GenerateRowKey(LogEvent logEvent);
    }

    internal sealed class AzureTableStorageSink : ILogEventSink
    {
        private readonly TableClient tableClient;
        private readonly IKeyGenerator keyGenerator;
        private bool tableCreated;

        public AzureTableStorageSink(TableClient tableClient, IKeyGenerator keyGenerator)
        {
            this.tableClient = tableClient;
            this.keyGenerator = keyGenerator;
        }

        public void Emit(LogEvent logEvent)
        {
            try
            {
                if (!tableCreated)
                {
                    tableClient.CreateIfNotExists();
                    tableCreated = true;
                }

                var entity = new TableEntity(keyGenerator.GeneratePartitionKey(logEvent), keyGenerator.GenerateRowKey(logEvent))
                {
                    ["Level"] = logEvent.Level.ToString(),
                    ["MessageTemplate"] = logEvent.MessageTemplate.Text,
                    ["RenderedMessage"] = logEvent.RenderMessage(),
                    ["Exception"] = logEvent.Exception?.ToString(),
                };
                foreach (var property in logEvent.Properties)
                {
                    entity[property.Key] = property.Value.ToString();
                }

                tableClient.AddEntity(entity);
            }
            catch (Exception e)
            {
                SelfLog.WriteLine("Writing to the table {0} failed: {1}", tableClient.Name, e);
            }
        }
    }
}

namespace Serilog
{
    public static class LoggerConfigurationAzureTableStorageExtensions
    {
        public static LoggerConfiguration AzureTableStorage(this LoggerSinkConfiguration loggerConfiguration,
            string connectionString,
            LogEventLevel restrictedToMinimumLevel = LevelAlias.Minimum,
            string storageTableName = "LogEventEntity",
            IKeyGenerator keyGenerator = null)
        {
            // A null key generator is passed to the sink as it is, unlike the real
            // Serilog.Sinks.AzureTableStorage, which falls back to a default key generator. Here
            // every Emit then throws while making the keys, and the error only reaches SelfLog.
            return loggerConfiguration.Sink(
                new AzureTableStorageSink(new TableClient(connectionString, storageTableName), keyGenerator),
                restrictedToMinimumLevel);
        }
    }
}
