using Serilog;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;
using Serilog.Sinks.AzureTableStorage;
using System;

namespace PelnoZa.Client.Common
{
	public partial class SELBEVELExecutionContext
	{
		// The flight that the client is running, if any; every log event carries it as FlightId.
		public static string FlightId { get; set; }

		/// <summary>
		/// Passed as a method group, so FlightId is read when each event is written, not when
		/// logging is configured.
		/// </summary>
		private static object GetFlightId() => FlightId;
	}

	public static class DynamicPropertyEnricherExtensions
	{
		// Adds the property with the value that the function gives when each event is written.
		public static LoggerConfiguration WithDynamicProperty(this LoggerEnrichmentConfiguration enrichmentConfiguration, string name, Func<object> getValue)
		{
			return enrichmentConfiguration.With(new DynamicPropertyEnricher(name, getValue));
		}

		private sealed class DynamicPropertyEnricher : ILogEventEnricher
		{
			private readonly string name;
			private readonly Func<object> getValue;

			public DynamicPropertyEnricher(string name, Func<object> getValue)
			{
				this.name = name;
				this.getValue = getValue;
			}

			public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
			{
				// AddOrUpdate overwrites a property of the same name already on the event.
				logEvent.AddOrUpdateProperty(propertyFactory.CreateProperty(name, getValue()));
			}
		}
	}

	// The keys of the remote log tables: one partition for each client run (ClientLogId), rows in time order.
	public class LogKeyGenerator : IKeyGenerator
	{
		/// <summary>
		/// Every event of one client run shares a partition, so a run's logs can be read with a
		/// single partition query.
		/// </summary>
		public string GeneratePartitionKey(LogEvent logEvent) => AppSettings.ClientLogId.ToString();

		/// <summary>
		/// UtcTicks padded to 19 digits keeps string order equal to time order, e.g.
		/// 638000000000000000 becomes "0638000000000000000-…"; the GUID keeps events in the same
		/// tick distinct.
		/// </summary>
		public string GenerateRowKey(LogEvent logEvent) => $"{logEvent.Timestamp.UtcTicks:D19}-{Guid.NewGuid():N}";
	}
}
