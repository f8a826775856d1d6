using Microsoft.Extensions.DependencyModel;
using NuGet.Frameworks;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using PelnoZa.Client.Common.PackageLoader;


sealed class CompositePackageLoader : IPackageSetLoader
{
    readonly IDependencyFilter dependencyFilter;
    readonly IPackageSetLoader[] packageSetLoaders;

    public CompositePackageLoader(IDependencyFilter _dependencyFilter, params IPackageSetLoader[] _packageSetLoaders) : base()
    {
        dependencyFilter = _dependencyFilter;
        packageSetLoaders = _packageSetLoaders;
    }

    public async ValueTask<IInstallablePackageSet> PrepareToLoadPackages(PackageDependencyCollector context, CancellationToken cancellationToken)
    {
        LinkedList<IInstallablePackageSet> installablePackageSet = new LinkedList<IInstallablePackageSet>();
        foreach (IPackageSetLoader handler in packageSetLoaders)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var thisPackageSet = await handler.PrepareToLoadPackages(context, cancellationToken);
            installablePackageSet.AddFirst(thisPackageSet);
        }
        return new AggregatePackageSet(dependencyFilter, installablePackageSet);
    }
}

sealed partial class DependencyContextPackageLoader : IDependencyFilter
{
    readonly FrameworkReducer frameworkReducer;
    readonly DependencyContext dependencyContext;
    readonly NuGetFramework targetFramework;
    readonly string packagePath;
    readonly IContentPackageLoaderEnvironment contentPackageLoaderEnvironment;
    readonly string contentPackageIdPrefix;
    public DependencyContextPackageLoader(Assembly callingAssembly, string _contentPackageIdPrefix, IContentPackageLoaderEnvironment _contentPackageLoaderEnvironment, string _packagePath)
    {
        if (callingAssembly == null)
        {
            throw new ArgumentNullException(nameof(callingAssembly));
        }
        dependencyContext = DependencyContext.Load(callingAssembly);
        contentPackageIdPrefix = _contentPackageIdPrefix;
        targetFramework = NuGetFramework.Parse(GetRuntimeFrameworkName(), DefaultFrameworkNameProvider.Instance);
        frameworkReducer = new FrameworkReducer();
        contentPackageLoaderEnvironment = _contentPackageLoaderEnvironment;
        packagePath = _packagePath;
    }
}
