/*
 * Combines several installable package sets into one. Validity, package ids and load errors are
 * gathered from the child sets. Installation runs each child set in turn and merges what they
 * installed into a single result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PelnoZa.Client.Common.PackageLoader;

internal sealed partial class AggregatePackageSet : IInstallablePackageSet
{
    private readonly IDependencyFilter _filter;
    private readonly IEnumerable<IInstallablePackageSet> _packages;
    private readonly Exception? _exception;

    public AggregatePackageSet(IDependencyFilter filter, IEnumerable<IInstallablePackageSet> packages)
    {
        _filter = filter;
        _packages = packages;
        // Only child sets that report an exception contribute. If none do, _exception stays null
        // and Exception reports no failure.
        var exceptions = packages.Select(o => o.Exception).Where(o => o != null);
        if (exceptions.Any())
        {
            _exception = new AggregateException(exceptions!);
        }
    }

    public IEnumerable<string> PackageIds => _packages.SelectMany(o => o.PackageIds);
    public bool IsValid => _packages.All(o => o.IsValid);
    public Exception? Exception => _exception;

    public async ValueTask<InstalledExtensionPackages> InstallAsync(CancellationToken cancellationToken, Action<string>? progress = null)
    {
        // The set can only be installed when every child set is valid, because IsValid uses All
        // over the children.
        if (IsValid == false)
        {
            throw new InvalidOperationException("Cannot install an unresolved package set.");
        }

        var installed = new List<IDisplayable>();

        // Children install one after another, each awaited before the next starts, so their
        // entries land in installed in enumeration order.
        foreach (var item in _packages)
        {
            var result = await item.InstallAsync(cancellationToken, progress);
            installed.AddRange(result.Enumerate());
        }

        // The resolver receives the complete merged list before the result is built.
        RegisterAssemblyResolver(installed);

        return new InstalledExtensionPackages(_filter.GetEnvironment(), installed);
    }
}
