/*
 * Turns each Serilog event into text with the given formatter and raises OnLog with the level name
 * and that text, so subscribers can show log output; the most recently built sink is published
 * through Instance.
 */
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting;
using System;
using System.IO;

namespace PelnoZa.Client.Common;

public class EventLoggerSink : ILogEventSink
{
    private readonly ITextFormatter formatter;
    public event EventHandler<OnLogEventArgs> OnLog;

    private static EventLoggerSink instance;
    public static EventLoggerSink Instance
    {
        get => instance;
        private set => instance = value;
    }

    public EventLoggerSink(ITextFormatter formatter)
    {
        // Each new sink replaces the published one; earlier sinks keep emitting but are reachable
        // only through their own references.
        Instance = this;
        this.formatter = formatter;
    }

    public void Emit(LogEvent logEvent)
    {
        StringWriter stringWriter = new StringWriter();
        try
        {
            // With no formatter nothing is written, so the message is an empty string.
            formatter?.Format(logEvent, stringWriter);
            string renderedEvent = stringWriter.GetStringBuilder().ToString();

            var handler = OnLog;
            if (handler == null) return;
            handler(this, new OnLogEventArgs { level = logEvent.Level.ToString(), message = renderedEvent });
        }
        finally
        {
            stringWriter.Dispose();
        }
    }
}
