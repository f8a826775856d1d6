using System.Reflection;
using Microsoft.Extensions.Logging;
using PelnoZa.Client.Common;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PelnoZa.Client.Common.Tests;

/// <summary>
/// Sets up what the programs set up before their jobs run, on a fresh local app data folder.
/// </summary>
internal static class TestEnvironment
{
    static TestEnvironment()
    {
        // These are set before the first configuration load reads the environment.
        Environment.SetEnvironmentVariable("DOTNET_USE_POLLING_FILE_WATCHER", "true");
        // The package feed is pointed at the local FeedDirectory named in this assembly's
        // metadata.
        Environment.SetEnvironmentVariable("PelnoZa.Client.Common.PELNOZA_NUGET_PACKAGE_URL", Metadata("FeedDirectory"));
        NewDataFolder();
    }

    /// <summary>
    /// Single throws if the key is missing or appears more than once.
    /// </summary>
    public static string Metadata(string key) =>
        typeof(TestEnvironment).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == key).Value!;

    /// <summary>
    /// Points the local app data folder at a new empty folder.
    /// </summary>
    public static string NewDataFolder()
    {
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "pelnoza-tests", Guid.NewGuid().ToString("N")));
        // On Unix, .NET takes the local application data folder from XDG_DATA_HOME, so loads after
        // this call use the new folder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder.FullName);
        return folder.FullName;
    }

    /// <summary>
    /// Loads the configuration as the programs do, with the local feed as the package source, and sets the
    /// logger factory that SELBEVELExecutionContext.Create makes on Windows.
    /// </summary>
    public static void LoadConfiguration(params string[] args)
    {
        AppSettings.LoadConfiguration(args);
        // The ??= keeps the first factory across repeated loads.
        SELBEVELExecutionContext.loggerFactory ??= LoggerFactory.Create(builder => { });
    }
}
