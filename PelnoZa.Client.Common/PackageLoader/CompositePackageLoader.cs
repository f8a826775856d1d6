/*
 * Combines several package set loaders into one: each loader prepares its own installable set in
 * turn, and the results are wrapped, with one shared dependency filter, in an AggregatePackageSet.
 */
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
            // Loaders run one after another; cancellation is checked before each one starts.
            cancellationToken.ThrowIfCancellationRequested();
            var thisPackageSet = await handler.PrepareToLoadPackages(context, cancellationToken);
            // AddFirst reverses the order, so the last loader's set comes first in the aggregate.
            installablePackageSet.AddFirst(thisPackageSet);
        }
        return new AggregatePackageSet(dependencyFilter, installablePackageSet);
    }
}
