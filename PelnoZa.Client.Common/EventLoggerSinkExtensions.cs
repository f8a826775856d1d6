/*
 * Lets a Serilog configuration add the event sink through WriteTo.EventLoggerSink(formatter); the
 * formatter may be left null.
 */
using Serilog;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting;

namespace PelnoZa.Client.Common;

public static class EventLoggerSinkExtensions
{
    public static LoggerConfiguration EventLoggerSink(
        this LoggerSinkConfiguration loggerConfiguration, ITextFormatter formatter = null)
    {
        return loggerConfiguration.Sink(new EventLoggerSink(formatter));
    }
}
