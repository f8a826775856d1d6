/*
 * Assembly load context that resolves requested assemblies from installed extension packages.
 * Packages are searched in enumeration order for an existing asset whose path equals the
 * assembly's file name, and the first hit is loaded. Force-load detection is enabled when the
 * package's display name is in the environment's force-load list. Passing false to the base
 * constructor makes the context non-collectible.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using Microsoft.Extensions.Logging;
using PelnoZa.Client.Common.PackageLoader;

internal sealed partial class ExtensionLoadContext : AssemblyLoadContext
{
    private readonly InstalledExtensionPackages _installedExtensionPackages;
    private readonly IContentPackageLoaderEnvironment _environment;
    private readonly ILogger _log;

    public ExtensionLoadContext(IContentPackageLoaderEnvironment environment, InstalledExtensionPackages installedExtensionPackages) : base(false)
    {
        _environment = environment;
        _installedExtensionPackages = installedExtensionPackages;
        _log = environment.LoggerFactory.CreateLogger("PelnoZa.Client.Configuration.ContentPackageLoader");
    }

    protected override Assembly? Load(AssemblyName assemblyName)
    {
        var assemblyFileName = $"{assemblyName.Name}.dll";
        foreach (var package in _installedExtensionPackages.Enumerate())
        {
            // The whole relative asset path is compared, so "Foo.dll" matches an asset stored as
            // "Foo.dll" but not "lib/net6.0/Foo.dll". The asset must also exist on disk, resolved
            // against the install path.
            var matchingPath = package.GetAssetPaths()
                .Where(p => File.Exists(Path.GetFullPath(p, package.GetInstallPath())))
                .FirstOrDefault(p => StringComparer.OrdinalIgnoreCase.Compare(p, assemblyFileName) == 0);
            if (matchingPath != null)
            {
                return LoadWithForceLoadDetection(Path.GetFullPath(matchingPath, package.GetInstallPath()), _environment.PackagesToForceLoadInDefaultContext.Contains(package.GetDisplayName()));
            }
        }

        // Returning null lets the runtime fall back to the default load context.
        return null;
    }
}
