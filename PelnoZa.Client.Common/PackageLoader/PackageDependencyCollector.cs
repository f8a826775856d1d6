using System.Collections.Generic;
using NuGet.Packaging.Core;
using PelnoZa.Client.Common.PackageLoader;

sealed partial class PackageDependencyCollector
{
    public IEnumerable<PackageExtensionConfiguration> GetPackageConfigurations() => configuration;

    public IReadOnlyCollection<PackageDependency> GetExtensionProviderDependencies() => packages;
}
