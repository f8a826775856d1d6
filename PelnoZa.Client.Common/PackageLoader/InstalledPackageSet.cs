using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PelnoZa.Client.Common.PackageLoader;

/// <summary>
/// Lets an already installed package collection stand in where an installable set is expected.
/// </summary>
sealed class InstalledPackageSet : IInstallablePackageSet
{
    readonly InstalledExtensionPackages installedPackages;

    public InstalledPackageSet(InstalledExtensionPackages installedPackages)
    {
        this.installedPackages = installedPackages;
    }

    /// <summary>
    /// Calls GetInstalledPackages each time the property is read, then lazily maps each package to
    /// its Id.
    /// </summary>
    public IEnumerable<string> PackageIds => installedPackages.GetInstalledPackages().Select(package => package.Id);

    /// <summary>
    /// Reports valid with no exception because no install step runs here that could fail.
    /// </summary>
    public bool IsValid => true;

    public Exception Exception => null;

    public ValueTask<InstalledExtensionPackages> InstallAsync(CancellationToken cancellationToken, Action<string> acquiring = null)
    {
        // Completes synchronously with the wrapped collection.
        return new ValueTask<InstalledExtensionPackages>(installedPackages);
    }
}
