/*
 * Maps fixed integer ids to the launcher's strings; any id not listed throws
 * ArgumentOutOfRangeException, so both the caller and this table must use the same ids.
 */
namespace Launcher
{
    using System;

    /// <summary>
    /// The launcher's strings, by id. The package ids and version-range keys are the installer utility's.
    /// </summary>
    internal static class ResourceStrings
    {
        public static string Get(int id)
        {
            // Text is looked up on each call with no caching; the switch itself is the whole
            // table.
            return id switch
            {
                -928194666 => "Initializing...",
                -928194630 => "Launcher",
                -928194652 => "PelnoZa.Client.VersionManager",
                -928194738 => "VERSION_MANAGER_PACKAGE_VERSION",
                -928194801 => "VersionManagerPackages",
                -928194769 => "PelnoZa.Client.Base",
                -928194870 => "CLIENT_BASE_PACKAGE_VERSION",
                -928194916 => "ClientPackages",
                -928194893 => "The version manager does not let the client start; shutting down.",
                -928194985 => "The client could not be started.",
                _ => throw new ArgumentOutOfRangeException(nameof(id), id, null),
            };
        }
    }
}
