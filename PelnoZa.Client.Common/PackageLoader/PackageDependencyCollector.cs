/*
 * Holds the requested package configurations, plus a list of provider dependencies that starts
 * empty.
 */
using System.Collections.Generic;
using NuGet.Packaging.Core;
using PelnoZa.Client.Common.PackageLoader;

sealed class PackageDependencyCollector
{
    readonly IEnumerable<PackageExtensionConfiguration> configuration;
    readonly List<PackageDependency> packages;

    public PackageDependencyCollector(IEnumerable<PackageExtensionConfiguration> configuration)
    {
        // The sequence is kept as given and is enumerated afresh on each read.
        this.configuration = configuration;
        this.packages = new();
    }

    public IEnumerable<PackageExtensionConfiguration> GetPackageConfigurations() => configuration;

    /// <summary>
    /// Exposes the same list, typed as read-only.
    /// </summary>
    public IReadOnlyCollection<PackageDependency> GetExtensionProviderDependencies() => packages;
}
