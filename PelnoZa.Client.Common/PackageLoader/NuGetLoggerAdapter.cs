using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using NuGet.Common;

/// <summary>
/// Forwards NuGet logging messages to a Microsoft.Extensions.Logging.ILogger.
/// </summary>
internal sealed class NuGetLoggerAdapter : LoggerBase
{
    private readonly Microsoft.Extensions.Logging.ILogger _logger;

    public NuGetLoggerAdapter(Microsoft.Extensions.Logging.ILogger logger)
    {
        _logger = logger;
    }

    public override void Log(ILogMessage message)
    {
        // Only Error and Warning keep their severity. Debug, Verbose, Information and Minimal all
        // become Debug, so NuGet progress output shows only when Debug logging is enabled.
        var level = message.Level switch
        {
            // NuGet.Common.LogLevel
            //   Debug       = 0,
            //   Verbose     = 1,
            //   Information = 2,
            //   Minimal     = 3,
            //   Warning     = 4,
            //   Error       = 5

            // Microsoft.Extensions.Logging.LogLevel
            //   Trace
            //   Debug
            //   Information
            //   Warning
            //   Error
            //   Critical
            //   None

            NuGet.Common.LogLevel.Error => Microsoft.Extensions.Logging.LogLevel.Error,
            NuGet.Common.LogLevel.Warning => Microsoft.Extensions.Logging.LogLevel.Warning,

            // There aren't enough NuGet.Common.LogLevel levels to map to both LogLevel.Debug and LogLevel.Trace appropriately
            _ => Microsoft.Extensions.Logging.LogLevel.Debug,
        };

        _logger.Log(level, message.FormatWithCode());
    }

    /// <summary>
    /// Logging is synchronous, so this just reuses Log and returns a completed task.
    /// </summary>
    public override Task LogAsync(ILogMessage message)
    {
        Log(message);
        return Task.CompletedTask;
    }
}
