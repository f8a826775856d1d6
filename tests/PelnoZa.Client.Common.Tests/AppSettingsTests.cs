/*
 * Tests of AppSettings.LoadConfiguration. Most go through TestEnvironment.LoadConfiguration; one
 * calls it directly where its two flags matter. They check the values read from the test settings
 * files and the command line, that the local settings file holding the InstallationId is written
 * into a fresh data folder and read back on the next load, and that an APPSETTINGS_FILE argument
 * adds a JSON file. They also check that a file that cannot be loaded throws only when the last
 * flag is true. AppSettings is static and TestEnvironment turns off test parallelization, so each
 * test sees the settings of its own last load.
 */
using System.Configuration;
using Newtonsoft.Json.Linq;

namespace PelnoZa.Client.Common.Tests;

public class AppSettingsTests
{
    [Fact]
    public void LoadConfiguration_ReadsAppSettingsAndTheEnvironmentsFile_ArgumentsAddToThem()
    {
        // Arguments are KEY=VALUE pairs, and they are added to the settings read from the files.
        TestEnvironment.LoadConfiguration("SYSTEST_MODE=SIM_DEVICE_PC", "HOST_SIM_PLTFRM=from the command line");

        Assert.Equal("PelnoZa Client Tests", AppSettings.AppDisplayName);
        Assert.Equal("http://127.0.0.1:58080", AppSettings.BaseEndpointUrl);
        Assert.Equal(7, AppSettings.LogFileRetentionDays);
        Assert.True(AppSettings.SystemTestMode);
        // The files come after the command line, so a file's value stands.
        Assert.Equal("from appsettings.json", AppSettings.HostSimPlatformId);
        // The log file name is built from ClientLogId, so it is checked against that value and not
        // a fixed string.
        Assert.Equal($"PelnoZaClient_{AppSettings.ClientLogId}.log", AppSettings.LogFileName);
    }

    [Fact]
    public void LoadConfiguration_MakesTheLocalSettingsFileOnce_AndReadsItBack()
    {
        // A new data folder ensures that no appsettings.local.json exists yet, so this load is the
        // one that creates it.
        TestEnvironment.NewDataFolder();
        TestEnvironment.LoadConfiguration();
        var settingsPath = Path.Combine(AppSettings.LocalAppDataDirectory, "appsettings.local.json");
        var installationId = AppSettings.InstallationId;

        // A non-empty id shows that one was generated, and the file must hold that same id.
        Assert.NotEqual(Guid.Empty, installationId);
        Assert.Equal(installationId, JObject.Parse(File.ReadAllText(settingsPath))["InstallationId"]!.ToObject<Guid>());

        // A second load on the same folder must read the stored id back and not make a new one.
        TestEnvironment.LoadConfiguration();
        Assert.Equal(installationId, AppSettings.InstallationId);
    }

    [Fact]
    public void LoadConfiguration_LoadsTheSettingsFileThatTheArgumentNames()
    {
        var settingsFile = Path.Combine(TestEnvironment.NewDataFolder(), "environment.json");
        File.WriteAllText(settingsFile, """{ "REMOTE_APP_LOGGING_ENABLED": true, "Nested": { "Value": "from the file" } }""");

        TestEnvironment.LoadConfiguration("APPSETTINGS_FILE=" + new Uri(settingsFile));

        Assert.True(AppSettings.RemoteAppLoggingEnabled);
        // Nested JSON objects are reached with colon-separated keys, as in
        // Microsoft.Extensions.Configuration.
        Assert.Equal("from the file", AppSettings.Configuration["Nested:Value"]);
    }

    [Fact]
    public void LoadConfiguration_SettingsFileThatCannotBeLoaded_IsAnErrorOnlyWhereRequired()
    {
        // A random file name in the temp folder names a file that does not exist.
        var missing = "APPSETTINGS_FILE=" + new Uri(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json"));
        // A normal load comes first, so that the later load that does not throw can be checked
        // against known settings.
        TestEnvironment.LoadConfiguration();

        Assert.ThrowsAny<ConfigurationException>(() => AppSettings.LoadConfiguration([missing], true, true));

        // With the last flag false, the missing file is passed over and the other settings still
        // load, so AppDisplayName keeps its value.
        AppSettings.LoadConfiguration([missing], true, false);
        Assert.Equal("PelnoZa Client Tests", AppSettings.AppDisplayName);
    }
}
