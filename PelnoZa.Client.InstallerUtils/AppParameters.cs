using System.Text.RegularExpressions;

namespace ClientStartup;

/// <summary>
/// The names and patterns that the installer utility works with.
/// </summary>
internal static class AppParameters
{
    /// <summary>
    /// Matches the argument that names the environment's settings file (RemoteConfigProvider.AppSettingsFileKey).
    /// </summary>
    public const string AppSettingsFileParameterString = "^APPSETTINGS_FILE=";

    /// <summary>
    /// The configuration key of the operation to run, given on the command line: OPERATION=InitialInstall.
    /// </summary>
    public const string ConfigurationKeyParameterString = "OPERATION";

    /// <summary>
    /// The switch in OnStartup compares exactly, so case matters; any other OPERATION value throws.
    /// </summary>
    public const string ConfigurationKeyInitialInstall = "InitialInstall";

    /// <summary>
    /// Removes the firewall rule, the HKEY_CLASSES_ROOT keys and the ClickOnce key, then uninstalls
    /// the base package.
    /// </summary>
    public const string ConfigurationKeyPostInstall = "PostInstall";

    /// <summary>
    /// The id of the client base package.
    /// </summary>
    public const string ClientBasePackageId = "PelnoZa.Client.Base";

    /// <summary>
    /// The configuration key of the client base package's version range.
    /// </summary>
    public const string ConfigurationKeyClientBasePackageVersion = "CLIENT_BASE_PACKAGE_VERSION";

    /// <summary>
    /// The old package files in the application directory.
    /// </summary>
    public const string ApplicationDirectoryFileSearchPattern = "*.nupkg";

    /// <summary>
    /// Passed to SELBEVELExecutionContext.Create by the installer utility.
    /// </summary>
    public const string LogFileName = "PelnoZa.Client.InstallerUtils.log";

    /// <summary>
    /// The launcher, whose user interface port the firewall rule opens.
    /// </summary>
    public const string UserInterfaceExecutableName = "PelnoZaInstaller.exe";

    /// <summary>
    /// Set as the Grouping of the firewall rule.
    /// </summary>
    public const string FirewallRuleGrouping = "PelnoZa Client";

    /// <summary>
    /// Used only in log text; the keys themselves are opened through Registry.ClassesRoot.
    /// </summary>
    public const string RegistryClassesRootItemName = "HKEY_CLASSES_ROOT";

    /// <summary>
    /// The client's keys under HKEY_CLASSES_ROOT (its URL protocol and file associations).
    /// </summary>
    public static readonly Regex RegistryKeyMatchRegEx = new Regex("^PelnoZa", RegexOptions.IgnoreCase);

    /// <summary>
    /// The key under HKEY_CURRENT_USER that the ClickOnce install of the client wrote.
    /// </summary>
    public const string RegistryClickOnceKey = @"Software\Misalix\PelnoZa Client";
}

/// <summary>
/// The names of the events that the installer utility logs.
/// </summary>
internal static class EventNames
{
    /// <summary>
    /// Logged with each package file that the directory cleanup deletes.
    /// </summary>
    public const string ClientPackageDelete = "ClientPackageDelete";
}
