/*
 * A valid package set holding no packages: it lists no ids, reports no error, and installs to an
 * empty result tied to the environment given at construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PelnoZa.Client.Common.PackageLoader;

internal sealed class EmptyPackageSet : IInstallablePackageSet
{
    private readonly IContentPackageLoaderEnvironment _environment;

    public EmptyPackageSet(IContentPackageLoaderEnvironment environment)
    {
        _environment = environment;
    }

    public IEnumerable<string> PackageIds => Enumerable.Empty<string>();

    public bool IsValid => true;

    public Exception? Exception => null;

    public ValueTask<InstalledExtensionPackages> InstallAsync(CancellationToken ct, Action<string>? progressCallback = null)
    {
        // FromResult returns an already-completed task, so awaiting it continues synchronously.
        return ValueTask.FromResult(new InstalledExtensionPackages(_environment, Array.Empty<IDisplayable>()));
    }
}
