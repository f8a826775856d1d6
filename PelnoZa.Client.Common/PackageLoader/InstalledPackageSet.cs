using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using NuGet.Packaging.Core;
using PelnoZa.Client.Common.PackageLoader;

sealed partial class PackageDependencyCollector
{
    readonly IEnumerable<PackageExtensionConfiguration> configuration;
    readonly List<PackageDependency> packages;

    public PackageDependencyCollector(IEnumerable<PackageExtensionConfiguration> configuration)
    {
        this.configuration = configuration;
        this.packages = new();
    }
}

sealed class InstalledPackageSet : PelnoZa.Client.Common.PackageLoader.IInstallablePackageSet
{
    readonly InstalledExtensionPackages installedPackages;

    public InstalledPackageSet(InstalledExtensionPackages installedPackages)
    {
        this.installedPackages = installedPackages;
    }

    public IEnumerable<string> PackageIds => installedPackages.GetInstalledPackages().Select(package => package.Id);

    public bool IsValid => true;

    public Exception Exception => null;

    public ValueTask<PelnoZa.Client.Common.PackageLoader.InstalledExtensionPackages> InstallAsync(CancellationToken cancellationToken, Action<string> acquiring = null)
    {
        return new ValueTask<PelnoZa.Client.Common.PackageLoader.InstalledExtensionPackages>(installedPackages);
    }
}

sealed partial class PackageConfigurationSource : IConfigurationSource
{
    private string mode;
    private bool isCs2;

    public IConfigurationProvider Build(IConfigurationBuilder builder)
    {
        return new RemoteConfigProvider(this);
    }
}
