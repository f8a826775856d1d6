/*
 * A package set standing for a failure: never valid, no ids, an optional cause in Exception, and
 * install always throws.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using PelnoZa.Client.Common.PackageLoader;

internal sealed class FailedPackageSet : IInstallablePackageSet
{
    private readonly Exception? _exception;

    public FailedPackageSet(Exception? exception = null)
    {
        _exception = exception;
    }

    public IEnumerable<string> PackageIds => Array.Empty<string>();

    public bool IsValid => false;

    public Exception? Exception => _exception;

    public ValueTask<InstalledExtensionPackages> InstallAsync(CancellationToken ct, Action<string>? progressCallback = null)
    {
        // The stored cause is not set as the inner exception, so it must be read from Exception.
        throw new InvalidOperationException("Unable to install the package set.");
    }
}
