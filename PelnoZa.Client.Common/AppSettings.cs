using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Serilog.Events;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System;
using System.Text;

namespace PelnoZa.Client.Common
{
    // AppSettings provides global access to the application configuration loaded at program startup, as well
    // as the location of the local app data folder.
    //
    // The `LocalAppSettings` object reads and writes application configuration data from `appsettings.local.json`,
    // and contains settings that are only read and written by the local client; these settings are never read
    // or written to by the web API.
    //
    // The structure of AppSettings is as follows:
    //
    //    - Configuration: an IConfiguration instance loaded by .NETCore.
    //    - LocalAppSettings: user's local preferences, includes `InstallationId` (read-only, auto-generated) and
    //      `PersistUserSession` (read/write).
    //    - Other detail properties: read-only config variables (if applicable) as can be set as environment variables
    //      or in the respective `appsettings.json` or `appsettings.{ENVIRONMENT}.json` files.
    //
    // @see LocalAppSettings
    public partial class AppSettings
    {
        /// <summary>
        /// Stays null until SetupLocalAppSettings assigns it. That happens only when
        /// LoadConfiguration runs with requireEnvironmentSettings true, so the
        /// LocalAppSettings-backed properties below dereference null after the other path.
        /// </summary>
        private static LocalAppSettings _localAppSettings;

        // Global application configuration; built on startup by LoadConfiguration
        public static IConfiguration Configuration;

        // LocalAppSettings provides access to user settings (installation ID and persistent login/session)
        public static LocalAppSettings LocalAppSettings => _localAppSettings;

        private static void SetLocalAppSettings(LocalAppSettings localAppSettings)
            => _localAppSettings = localAppSettings;

        // Invoked when LocalAppSettings are written to disk by SaveLocalAppSettings
        public static event EventHandler<LocalAppSettingsChangedEventArgs> LocalAppSettingsChanged;

        public const string LongPathUNCPrefix = @"\\?\";

        public const string HostSimPlatformIdParamPrefix = "HostSimPlatformId=";

        /// <summary>
        /// A static constructor runs before any static member is used, so ClientLogId is set before
        /// LogFileName can read it.
        /// </summary>
        static AppSettings()
        {
            SetClientLogId(Guid.NewGuid());
        }

        // -----------------------------------------------------------------------
        // INITIALIZATION

        // ClientLogId is a Guid used for logging. It is not persisted and will be newly generated
        // when the client starts.
        public static Guid ClientLogId { get; private set; }

        private static void SetClientLogId(Guid clientLogId) => ClientLogId = clientLogId;

        // Loads the global Configuration version from available sources
        public static void LoadConfiguration(string[] args,
                                             bool requireEnvironmentSettings = true,
                                             bool requireEnvironmentApiConfiguration = true,
                                             IConfiguration extraSettings = null)
        {
            // ConfigurePackageSource reads these fields when AddPackageConfiguration invokes it,
            // so both must be set before that call.
            var configurationLoadState = new ConfigurationLoadState();
            configurationLoadState.RequireEnvironmentApiConfiguration = requireEnvironmentApiConfiguration;
            if (requireEnvironmentSettings)
            {
                // This first build exists only to read ENVIRONMENT and AppDisplayName, which pick
                // the environment file name and the app data folder for the full build below.
                var partialConfig = new ConfigurationBuilder()
                    .SetBasePath(AppSettings.ApplicationDirectory)
                    .AddJsonFile("appsettings.json",  optional: false, reloadOnChange: true)
                    .AddEnvironmentVariables("PelnoZa.Client.Common.")
                    .Build();
                // Later sources override earlier ones. Command-line values lose to any JSON file
                // with the same key, and prefixed environment variables win over everything. For
                // example, ENVIRONMENT=Dev requires appsettings.Dev.json, and Build throws if it
                // is missing.
                configurationLoadState.EnvironmentConfiguration = new ConfigurationBuilder()
                    .AddConfiguration(partialConfig)
                    .SetBasePath(AppSettings.ApplicationDirectory)
                    .AddCommandLine(args)
                    .AddJsonFile("appsettings.json", optional: false, reloadOnChange: true)
                    .AddJsonFile($"appsettings.{partialConfig.GetValue<string>("ENVIRONMENT")}.json", optional: false, reloadOnChange: true)
                    .AddJsonFile(GetAppDataDirectory(partialConfig) + "\\appsettings.json", true, reloadOnChange: true)
                    .AddJsonFile(GetAppDataDirectory(partialConfig) + "\\appsettings.local.json", true, reloadOnChange: true)
                    .AddEnvironmentVariables("PelnoZa.Client.Common.")
                    .Build();

                // The package source is added first, so every key in EnvironmentConfiguration
                // overrides it. The source also receives EnvironmentConfiguration through
                // ConfigurePackageSource.
                Configuration = ConfigurationBuilderHelper.AddPackageConfiguration(new ConfigurationBuilder(),
                        configurationLoadState.ConfigurePackageSource)
                    .AddConfiguration(configurationLoadState.EnvironmentConfiguration)
                    .Build();
                // Must follow the Configuration assignment, because LocalAppDataDirectory reads
                // Configuration.
                SetupLocalAppSettings();
            }
            else
            {
                // Priority here, lowest to highest: extraSettings, command line, optional
                // appsettings.json, environment variables. No LocalAppSettings is loaded on this
                // path.
                var configBuilder = new ConfigurationBuilder();
                if (extraSettings != null)
                {
                    configBuilder.AddConfiguration(extraSettings);
                }
                configBuilder.AddCommandLine(args)
                    .AddJsonFile("appsettings.json", optional: true, reloadOnChange: true)
                    .AddEnvironmentVariables("PelnoZa.Client.Common.");
                
                Configuration = configBuilder.Build();
            }
        }

        // Folder for the application's dll; derived from the path of the executing assembly
        public static string ApplicationDirectory => new FileInfo(new Uri(Assembly
            .GetEntryAssembly().Location).LocalPath).Directory.FullName;

        public static bool PackagesIncludeNupkg => Configuration
            .GetValue<bool>("PACKAGES_INCLUDE_NUPKG");

        // The root URL for the Nuget package server
        public static string PelnoZaNugetPackageUrl => Configuration
            .GetValue<string>("PELNOZA_NUGET_PACKAGE_URL");

        // The local folder for storing persistent app data, including local settings,
        // downloaded content, and the log files.
        //
        // Typically, this is `%LocalAppData%/Misalix/{AppDisplayName}`.
        public static string LocalAppDataDirectory => GetAppDataDirectory(Configuration);

        // The display name of the app as provided by the configuration
        //
        // This value is used for creating a local data directory (@see LocalAppDataDirectory)
        public static string AppDisplayName => GetAppDisplayName(Configuration);

        // The platform id of the host sim when displaying the airport diagram
        // This value will be updated by the "HostSimPlatformId" command line argument
        public static string HostSimPlatformId => Configuration.GetValue<string>("HOST_SIM_PLTFRM");

        /// <summary>
        /// Returns null when configuration is null or the key is absent.
        /// </summary>
        private static string GetAppDisplayName(IConfiguration configuration)
        {
            // This method is deliberately implemented with IConfiguration rather than by deferring to AppDisplayName or
            // Configuration as it must be called from the ConfigurationBuilder before Configuration has been built.
            return configuration?.GetValue<string>("AppDisplayName");
        }

        /// <summary>
        /// For example, AppDisplayName "Foo" gives %LocalAppData%\Misalix\Foo.
        /// </summary>
        private static string GetAppDataDirectory(IConfiguration configuration)
        {
            // Like GetAppDisplayName, this method is implemented with IConfiguration rather than by deferring to
            // Configuration as it must be called from the ConfigurationBuilder before Configuration has been built.
            var appDataDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Misalix",
                GetAppDisplayName(configuration));
            return appDataDirectory ?? string.Empty;
        }

        // -----------------------------------------------------------------------
        // CONFIGURATION: specific settings as read from Configuration

        public static string LogFileName
        {
            // Throws NullReferenceException when LOG_FILE_NAME is unset.
            get
            {
                // rolling log file name contains a placeholder Guid tag that needs to be replaced with the actual Guid
                var rawLogPath = Configuration.GetValue<string>("LOG_FILE_NAME");
                // This is the URL-encoded braced form of an empty Guid. Guid.ToString() gives no
                // braces, so "log-%7B0000...%7D.txt" becomes "log-3f2a...-....txt".
                var guidPlaceholderTag = "%7B00000000-0000-0000-0000-000000000000%7D";
                return rawLogPath.Replace(guidPlaceholderTag, ClientLogId.ToString());
            }
        }

        /// <summary>
        /// GetValue returns false for a missing bool and 0 for a missing int.
        /// </summary>
        public static bool IsOnPremiseEnvironment => Configuration.GetValue<bool>("IS_ON_PREMISE_ENVIRONMENT");
        public static string BaseEndpointUrl => Configuration.GetValue<string>("BASE_ENDPOINT_URL");
        public static int LogFileRetentionDays => Configuration.GetValue<int>("LOG_FILE_RETENTION_DAYS");
        public static bool LogConsoleOutput => Configuration.GetValue<bool>("LOG_CONSOLE_OUTPUT");
        // If set to SIM_DEVICE_PC, rans a test pattern inside the client app which sends captured test data from the RemotePC
        // to the DevicePC.
        public static bool SystemTestMode => Configuration.GetValue<string>("SYSTEST_MODE") == "SIM_DEVICE_PC";

        // If not a real MRIF airport, enables side loading a test configfuration for test airports
        // not in popoulated by AIRAC data
        public static bool AppDevTestMode => Configuration.GetValue<string>("APPDEV_TEST") == "true";

        public static bool BreakOnStartup => Configuration.GetValue<bool>("BREAK_ON_STARTUP");
        public static bool IsProdEnvironment => Configuration.GetValue<bool>("IS_PROD_ENVIRONMENT");
        public static bool UseCACCardLogin => Configuration.GetValue<bool>("USE_CAC_CARD_LOGIN");
        public static int UserInterfaceTCPPort => Configuration.GetValue<int>("USER_INTERFACE_TCP_PORT");
        public static bool AutoUpdateEnabled => Configuration.GetValue<bool>("AUTO_UPDATE_ENABLED");
        /// <summary>
        /// Parsed by enum name; a missing key gives the enum's zero value, Verbose.
        /// </summary>
        public static LogEventLevel RemoteAppLoggingMinimumLevel => Configuration.GetValue<LogEventLevel>("REMOTE_APP_LOGGING_MINIMUM_LEVEL");
        public static LogEventLevel RemoteErrorLoggingMinimumLevel => Configuration.GetValue<LogEventLevel>("REMOTE_ERROR_LOGGING_MINIMUM_LEVEL");

        // --------------------------------------------------------------------
        // CONFIGURATION: LocalAppSettings

        public static Guid InstallationId
        {
            get => LocalAppSettings.InstallationId;
            // Each assignment writes the settings file immediately.
            set
            {
                LocalAppSettings.InstallationId = value;
                SaveLocalAppSettings();
            }
        }

        public static bool PersistUserSession
        {
            get => LocalAppSettings.PersistUserSession;
            set
            {
                LocalAppSettings.PersistUserSession = value;
                // Clearing persistence also drops any stored token, so the save below never writes
                // one.
                if (!value)
                {
                    // With PersistUserSession now false, the token setter does not save; the call
                    // below does.
                    UserBearerToken = null;
                }

                SaveLocalAppSettings();
            }
        }

        /// <summary>
        /// Stored as Base64 of AES bytes, with a key that includes the current Windows user's SID.
        /// Another account derives a different key, and Decrypt throws.
        /// </summary>
        public static string UserBearerToken
        {
            get
            {
                // In CAC mode this wipes any stored token first, so the getter then returns null.
                EnsureWebLoginsEnabled();
                if (String.IsNullOrEmpty(LocalAppSettings.UserBearerToken)) return null;

                // obfuscate token on disk by hide and seek because there are a lot of reasons this doesn't belong on disk if we can avoid it
                var userSid = WindowsIdentity.GetCurrent().User.Value;
                // Encrypt stored the JSON form of the string, so the quotes are trimmed: "abc" was
                // stored as "\"abc\"".
                return Encoding.UTF8
                    .GetString(
                        BinaryBuffers.Decrypt(
                            Convert.FromBase64String(LocalAppSettings.UserBearerToken),
                            "This is a simple key. Test user account is " + userSid,
                            "PelnoZa/EMM2 Simple Token"))
                    .TrimStart('"')
                    .TrimEnd('"');
            }

            set
            {
                EnsureWebLoginsEnabled();
                // An empty string is stored as null.
                if (String.IsNullOrEmpty(value))
                {
                    LocalAppSettings.UserBearerToken = null;
                }
                else
                {
                    var userSid = WindowsIdentity.GetCurrent().User.Value;
                    LocalAppSettings.UserBearerToken = Convert.ToBase64String(
                        BinaryBuffers.Encrypt<string>(
                            value,
                            "This is a simple key. Test user account is " + userSid,
                            "PelnoZa/EMM2 Simple Token"));
                }


                // When not persisting, the token lives only in memory; SaveLocalAppSettings would
                // clear it anyway.
                if (PersistUserSession)
                {
                    SaveLocalAppSettings();
                }
            }
        }

        /// <summary>
        /// In CAC-card mode, clears any token and persistence, and writes the file only when one of
        /// them actually changed.
        /// </summary>
        private static void EnsureWebLoginsEnabled()
        {
            if (UseCACCardLogin)
            {
                var anySettingsChanged = false;
                if (!String.IsNullOrEmpty(LocalAppSettings.UserBearerToken))
                {
                    LocalAppSettings.UserBearerToken = null;
                    anySettingsChanged = true;
                }

                if (LocalAppSettings.PersistUserSession)
                {
                    LocalAppSettings.PersistUserSession = false;
                    anySettingsChanged = true;
                }

                if (anySettingsChanged)
                {
                    SaveLocalAppSettings();
                }
            }
        }

        public static bool RemoteAppLoggingEnabled => Configuration.GetValue<bool>("REMOTE_APP_LOGGING_ENABLED");
        public static bool RemoteErrorLoggingEnabled => Configuration.GetValue<bool>("REMOTE_ERROR_LOGGING_ENABLED");

        // --------------------------------------------------------------------
        // LocalAppSettings management

        private static void SetupLocalAppSettings()
        {
            if (!String.IsNullOrEmpty(LocalAppDataDirectory))
            {
                var settingsPath = Path.Combine(LocalAppDataDirectory, "appsettings.local.json");
                if (File.Exists(settingsPath))
                {
                    // Read the existing local app settings, and preserve them...
                    var jsonString = File.ReadAllText(settingsPath);
                    var localAppSettings = JsonConvert.DeserializeObject<LocalAppSettings>(jsonString);
                    SetLocalAppSettings(localAppSettings);

                    // If the installation ID wasn't set (this might be the first time opening the client!),
                    // save a new settings file with the installation ID (and the existing persisted settings)
                    // with the new value.
                    if (LocalAppSettings.InstallationId == Guid.Empty)
                    {
                        InstallationId = Guid.NewGuid();
                        SaveLocalAppSettings();
                    }

                    // Checked on the raw JSON because a missing bool deserializes as false, which
                    // looks the same as a saved false. Defaults to true only when the key is
                    // absent.
                    if (!jsonString.Contains("ManageXplaneFoV"))
                    {
                        LocalAppSettings.ManageXplaneFoV = true;
                        SaveLocalAppSettings();
                    }

                }
                else
                {
                    // create default
                    SetLocalAppSettings(new LocalAppSettings
                    {
                        InstallationId = Guid.NewGuid(),
                    });
                    // A new file gets a fresh InstallationId; every other setting keeps its
                    // LocalAppSettings default.
                    SaveLocalAppSettings();
                }
            }
        }

        /// <summary>
        /// Upholds the rule that a token is never written while PersistUserSession is false. The
        /// event fires only after the file is written, with a null sender.
        /// </summary>
        public static void SaveLocalAppSettings()
        {
            // Ensure PersistUserSession settings still hold
            if (!LocalAppSettings.PersistUserSession)
            {
                LocalAppSettings.UserBearerToken = null;
            }

            // Write current settings to the local app data folder...
            var jsonString = JsonConvert.SerializeObject(LocalAppSettings);
            var settingsPath = Path.Combine(LocalAppDataDirectory, "appsettings.local.json");

            // Create folder for settings file if it doesn't yet exist...
            if (!Directory.Exists(LocalAppDataDirectory))
            {
                Directory.CreateDirectory(LocalAppDataDirectory);
            }

            // ...and save file
            File.WriteAllText(settingsPath, jsonString);

            // Last, broadcast LocalAppSettingsChanged event
            LocalAppSettingsChanged?.Invoke(null, new LocalAppSettingsChangedEventArgs(LocalAppSettings));
        }

        public class LocalAppSettingsChangedEventArgs : EventArgs
        {
            private LocalAppSettings _localAppSettings;

            public LocalAppSettingsChangedEventArgs(LocalAppSettings localAppSettings)
            {
                SetLocalAppSettings(localAppSettings);
            }

            public LocalAppSettings LocalAppSettings => _localAppSettings;

            private void SetLocalAppSettings(LocalAppSettings localAppSettings) => _localAppSettings = localAppSettings;

        }

        private sealed partial class ConfigurationLoadState
        {
            /// <summary>
            /// Copied into the package source's Required flag.
            /// </summary>
            public bool RequireEnvironmentApiConfiguration;
            public IConfigurationRoot EnvironmentConfiguration;
        }
    }
}
