/*
 * Checks that the Serilog EventLoggerSink extension passes each event to EventLoggerSink.Instance.
 * Its OnLog event carries the level name and the message rendered by the given formatter.
 */
using Serilog;
using Serilog.Formatting.Display;

namespace PelnoZa.Client.Common.Tests;

public class EventLoggerSinkTests
{
    [Fact]
    public void EventLoggerSink_RaisesOnLogWithTheLevelAndTheFormattedMessage()
    {
        using var logger = new LoggerConfiguration()
            .WriteTo.EventLoggerSink(new MessageTemplateTextFormatter("[{Level:u3}] {Message:lj}"))
            .CreateLogger();
        var received = new List<OnLogEventArgs>();
        EventLoggerSink.Instance.OnLog += (_, e) => received.Add(e);

        logger.Warning("Disk {Name} is full", "C:");

        var e = Assert.Single(received);
        Assert.Equal("Warning", e.level);
        // u3 gives the upper-case three-letter level, and :lj renders the string argument without
        // quotes.
        Assert.Equal("[WRN] Disk C: is full", e.message);
    }
}
