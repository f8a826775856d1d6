/*
 * Runs an installer helper that shows a splash screen, loads configuration from the command-line
 * arguments, sets up logging, and then reads an operation key to choose between an initial install
 * and a post-install step. The initial install deletes matching files from the application
 * directory, replaces the firewall rule and deletes matching HKEY_CLASSES_ROOT keys. It then loads
 * the base package through the package resolver and calls DoInstall. The post-install step removes
 * the firewall rule, those registry keys and the ClickOnce key, then calls DoUninstall on the
 * loaded package. Exceptions are mapped to exit codes, the Serilog log is flushed, and the
 * application shuts down with that code.
 */
using System;
using System.Configuration;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;

using Microsoft.Extensions.Logging;
using Microsoft.Win32;

using PelnoZa.Client.Common;
using PelnoZa.Client.Common.PackageInterfaces;

using SplashScreen = PelnoZa.Client.Packaging.SplashScreen;

namespace ClientStartup;

/// <summary>
/// WPF Application Class
/// </summary>
[SuppressMessage("Minor Code Smell", "S1200:Classes should not be coupled to too many other classes (Single Responsibility Principle)", Justification = "<Pending>")]
[SuppressMessage("Major Code Smell", "S4487:Unread \"private\" fields should be removed", Justification = "<Pending>")]
public sealed partial class ClientApplication : Application
{
    /// <summary>
    /// Shared by every helper below and null until ConfigureApplication runs, which is why the
    /// catch blocks use ?. while the later steps use !.
    /// </summary>
    private static ILogger? _logger;

    /// <summary>
    /// Application entry point.
    /// </summary>
    [STAThread]
    [SuppressMessage("Major Code Smell", "S3220:Method calls should not resolve ambiguously to overloads with \"params\"", Justification = "<Pending>")]
    [SuppressMessage("Critical Code Smell", "S2139:Exceptions should be either logged or rethrown but not both", Justification = "<Pending>")]
    protected override async void OnStartup(StartupEventArgs e)
    {
        ExitCode exitCode = default;

        try
        {
            SplashScreen splashScreen = new SplashScreen
            {
                LoadingStatus = "Initializing..."
            };

            splashScreen.Show();

            // The third argument is true when any argument matches the app-settings-file parameter
            // pattern.
            AppSettings.LoadConfiguration(e.Args, true, e.Args.Any(a => Regex.Match(a, AppParameters.AppSettingsFileParameterString!, RegexOptions.None).Success), null);

            // The modal box blocks startup until it is dismissed, leaving time to attach a
            // debugger.
            if (AppSettings.BreakOnStartup)
            {
                MessageBox.Show("Attach the debugger and press OK to continue.");
            }

            // Must run before any _logger use and before the splash screen is given the logger
            // factory on the next lines.
            ConfigureApplication();

            // A missing key yields null, which matches no case and falls to default, so the run
            // ends with ExitCode.Unknown.
            string operation = AppSettings.Configuration[AppParameters.ConfigurationKeyParameterString]!;

            splashScreen.ConfigureSplashScreen(SELBEVELExecutionContext.loggerFactory);

            switch (operation)
            {
                case AppParameters.ConfigurationKeyInitialInstall:
                {
                    _logger!.LogInformation("Entering {Operation} execution context.  Begin steps...", operation);

                    // Order matters: old files are cleared and the firewall rule is replaced
                    // before the package is loaded from the base directory.
                    CleanupApplicationDirectory();
                    AddFirewallRule();
                    CleanupUninstallRegistry();

                    _logger.LogDebug("Executing operation...");

                    // The progress callback goes through the splash screen's Dispatcher, so the
                    // status update runs on the thread that owns the window.
                    IBasePackage? installationPackage = await PelnoZa.Client.Common.PackageLoader.ClientPackageResolver.LoadAsync<IBasePackage>(
                        AppParameters.ClientBasePackageId,
                        AppSettings.Configuration[AppParameters.ConfigurationKeyClientBasePackageVersion],
                        true,
                        true,
                        true,
                        AppContext.BaseDirectory,
                        assembly => splashScreen.Dispatcher.Invoke(() => splashScreen.LoadingStatus = $"Loading {assembly} package..."));

                    splashScreen.Dispatcher.Invoke(() => splashScreen.LoadingStatus = "Installing...");

                    exitCode = installationPackage.DoInstall();
                    break;
                }

                case AppParameters.ConfigurationKeyPostInstall:
                {
                    _logger!.LogInformation("Entering {Operation} execution context.  Begin steps...", operation);

                    RemoveFirewallRule();
                    CleanupUninstallRegistry();
                    CleanupClickOnce();

                    _logger.LogDebug("Executing operation...");

                    // Same resolver call as the install path, but with the first two boolean flags
                    // false.
                    IBasePackage? installationPackage = await PelnoZa.Client.Common.PackageLoader.ClientPackageResolver.LoadAsync<IBasePackage>(
                        AppParameters.ClientBasePackageId,
                        AppSettings.Configuration[AppParameters.ConfigurationKeyClientBasePackageVersion],
                        false,
                        false,
                        true,
                        AppContext.BaseDirectory,
                        assembly => splashScreen.Dispatcher.Invoke(() => splashScreen.LoadingStatus = $"Loading {assembly} package..."));

                    splashScreen.Dispatcher.Invoke(() => splashScreen.LoadingStatus = "Uninstalling...");

                    exitCode = installationPackage.DoUninstall();
                    break;
                }

                default:
                {
                    // Caught by the general handler below, which shows the message and sets
                    // ExitCode.Unknown.
                    throw new ArgumentException($"Unsupported action '{operation}'.");
                }
            }

            // Reached only when the chosen operation returns without throwing.
            splashScreen.Dispatcher.Invoke(() => splashScreen.Close());
        }
        catch (IOException ex)
        {
            _logger?.LogError(ex, "Encountered an error.");
            // This also covers a missing application directory, because DirectoryNotFoundException
            // derives from IOException.
            exitCode = ExitCode.FileError;
        }
        catch (ConfigurationException ex)
        {
            _logger?.LogError(ex, "Encountered an error.");
            exitCode = ExitCode.ConfigurationError;
        }
        catch (Exception ex)
        {
            // Shown before logging so the error is visible even when the logger was never created.
            MessageBox.Show(ex.ToString());
            _logger?.LogError(ex, "Encountered an error.");
            exitCode = ExitCode.Unknown;
        }
        finally
        {
            /// Flush the log file.
            await Serilog.Log.CloseAndFlushAsync().ConfigureAwait(false);
        }

        /// Shutdown the app.
        Current.Dispatcher.Invoke(() => Shutdown((int)exitCode));
    }

    /// <summary>
    /// Deletes the matching registry keys under HKEY_CLASSES_ROOT.
    /// </summary>
    [SuppressMessage("Maintainability", "S1751:Loops with at most one iteration should be refactored", Justification = "<Pending>")]
    private static void CleanupUninstallRegistry()
    {
        // Only the top-level subkey names of HKEY_CLASSES_ROOT are tested against the pattern.
        string[] keyNames = Registry.ClassesRoot.GetSubKeyNames().Where(k => AppParameters.RegistryKeyMatchRegEx.Match(k).Success).ToArray();

        foreach (string keyName in keyNames)
        {
            _logger!.LogDebug($"Deleting registry key \"{AppParameters.RegistryClassesRootItemName}\\{keyName}\".");
            // Passing false means a key that is already gone is skipped instead of throwing.
            Registry.ClassesRoot.DeleteSubKeyTree(keyName, false);
        }
    }

    /// <summary>
    /// Removes the ClickOnce key tree under HKEY_CURRENT_USER and ignores it if absent. Any other
    /// failure propagates to OnStartup's handlers.
    /// </summary>
    private static void CleanupClickOnce()
    {
        _logger!.LogDebug("Deleting ClickOnce subkeys...");
        Registry.CurrentUser.DeleteSubKeyTree(AppParameters.RegistryClickOnceKey, false);
    }

    /// <summary>
    /// Replaces the inbound firewall rule that opens the user interface TCP port.
    /// </summary>
    private static void AddFirewallRule()
    {
        // Removing first means a repeated install replaces the rule instead of adding a second one
        // with the same name.
        RemoveFirewallRule();

        _logger!.LogDebug("Adding firewall rule...");

        // Uses the Windows Firewall COM API through late binding. The profiles active at install
        // time become the rule's profiles.
        dynamic firewallPolicy = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2")!)!;
        dynamic currentProfiles = firewallPolicy.CurrentProfileTypes;

        dynamic firewallRule = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FWRule")!)!;
        firewallRule.Name = AppSettings.AppDisplayName;
        firewallRule.Description = AppSettings.AppDisplayName;
        firewallRule.ApplicationName = Path.Combine(AppSettings.ApplicationDirectory, AppParameters.UserInterfaceExecutableName);
        firewallRule.Enabled = true;
        // 6 is the IP protocol number for TCP.
        firewallRule.Protocol = 6;
        firewallRule.LocalPorts = AppSettings.UserInterfaceTCPPort;
        firewallRule.Profiles = currentProfiles;
        // In the firewall API, action 1 means allow and direction 1 (below) means inbound.
        firewallRule.Action = 1;
        firewallRule.Grouping = AppParameters.FirewallRuleGrouping;
        firewallRule.Direction = 1;

        // A separate policy instance is used for the Add call.
        dynamic rulePolicy = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2")!)!;
        rulePolicy.Rules.Add(firewallRule);
    }

    /// <summary>
    /// Removes the firewall rule named after the application.
    /// </summary>
    private static void RemoveFirewallRule()
    {
        _logger!.LogDebug("Removing firewall rule...");

        dynamic firewallPolicy = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2")!)!;

        try
        {
            // Rules are removed by name, the same AppDisplayName that AddFirewallRule assigns.
            firewallPolicy.Rules.Remove(AppSettings.AppDisplayName);
        }
        catch (Exception ex)
        {
            // Failures are logged and swallowed, so install and uninstall continue without the
            // rule change.
            _logger!.LogError(ex, "Unable to remove the firewall rule.");
        }
    }

    /// <summary>
    /// Deletes the matching files in the application directory.
    /// </summary>
    /// <remarks>
    /// This method is a no-op if <see cref="AppSettings.AppDevTestMode"/> is <see langword="True"/>.
    /// </remarks>
    private static void CleanupApplicationDirectory()
    {
        // In dev-test mode the directory is left untouched.
        if (!AppSettings.AppDevTestMode)
        {
            // Only the top directory is searched, not subdirectories.
            foreach (string filename in Directory.GetFiles(AppSettings.ApplicationDirectory, AppParameters.ApplicationDirectoryFileSearchPattern))
            {
                _logger!.LogDebug(
                    "{Method}: {EventName}: Deleting {FilePath}",
                    nameof(CleanupApplicationDirectory),
                    EventNames.ClientPackageDelete,
                    filename);

                // A file that cannot be deleted is logged as a warning and the loop moves on to
                // the next file.
                try
                {
                    File.Delete(filename);
                }
                catch (Exception ex)
                {
                    _logger!.LogWarning(ex, "Unable to delete package.");
                }
            }
        }
    }

    /// <summary>
    /// Creates the default <see cref="SELBEVELExecutionContext"/> and logs the application details.
    /// </summary>
    private static void ConfigureApplication()
    {
        // Creates the logger factory that _logger and the splash screen depend on.
        SELBEVELExecutionContext.Create(true, AppParameters.LogFileName);

        _logger = SELBEVELExecutionContext.loggerFactory.CreateLogger("APP");

        _logger.LogInformation("Initializing " + AppSettings.AppDisplayName + "...");
        _logger.LogInformation("Application information:  " + SELBEVELExecutionContext.ApplicationCopyright);
        _logger.LogInformation($"Application version {SELBEVELExecutionContext.ApplicationVersion}");
        _logger.LogInformation($"Application installation ID {AppSettings.InstallationId}");
        _logger.LogInformation("Log file is located at " + Path.Combine(AppSettings.LocalAppDataDirectory, ".logs", AppSettings.LogFileName));

        System.Reflection.Assembly currentAssembly = System.Reflection.Assembly.GetExecutingAssembly();

        // When VSTEST_HOST_SOURCES_FILE is unset, the variable is null and interpolates as empty
        // text.
        _logger.LogInformation($"Application runtime version {currentAssembly.ImageRuntimeVersion}, test host sources {Environment.GetEnvironmentVariable("VSTEST_HOST_SOURCES_FILE")}.");
        _logger.LogInformation("Application base directory is " + AppSettings.ApplicationDirectory);
    }
}
