/*
 * Builds an already-installed package set from the running process's dependency context, without
 * downloading anything. A context must first be found and must satisfy the requested filter. Each
 * runtime library is then mapped to its package folder beneath the extensions directory, and to
 * the files the filter selects from that folder. Each failure path returns a FailedPackageSet with
 * no exception. CollectLibrariesAsync signals that some library could not be resolved by returning
 * null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyModel;
using Microsoft.Extensions.Logging;
using NuGet.Packaging;
using NuGet.Packaging.Core;
using NuGet.Versioning;
using PelnoZa.Client.Common.PackageLoader;

/// <summary>
/// Resolves extension assets from the .NET host execution context.
/// </summary>
internal sealed partial class DependencyContextPackageSet : IPackageSetLoader
{
    private readonly IDependencyFilter _filter;
    private readonly string _contextPath;
    private readonly ILogger _logger;

    public DependencyContextPackageSet(IDependencyFilter filter, string contextPath, ILogger logger)
    {
        _filter = filter;
        _contextPath = contextPath;
        _logger = logger;
    }

    /// <summary>
    /// Retrieves the package set from the current execution context.
    /// </summary>
    /// <param name="packageFilter">The packages the context must provide.</param>
    /// <param name="cancellationToken">A cancellation token.</param>
    /// <returns>The loadable package set.</returns>
    public async ValueTask<IInstallablePackageSet> PrepareToLoadPackages(PackageDependencyCollector packageFilter, CancellationToken cancellationToken)
    {
        var context = GetDependencyContext();
        if (context == null)
        {
            _logger.LogDebug("Cannot resolve extension packages from the this process context.");
            return new FailedPackageSet(null);
        }

        _logger.LogDebug("Retrieving installable plugin package from this process context.");

        if (!MatchesPackageFilter(packageFilter, context))
        {
            _logger.LogDebug("The process context does not satisfy the package filter.");
            return new FailedPackageSet(null);
        }

        _logger.LogDebug("Collecting runtime libraries from this process context.");

        // A null list here means at least one library failed, not that the context was empty. An
        // empty RuntimeLibraries still yields an empty, successful list.
        var installedPackages = await CollectLibrariesAsync(context, cancellationToken).ConfigureAwait(false);
        if (installedPackages != null)
        {
            _logger.LogDebug("Retrieving package via embedded metadata.");
            return new InstalledPackageSet(new InstalledExtensionPackages(_filter.GetEnvironment(), installedPackages));
        }

        _logger.LogDebug("Could not find package metadata files.");
        return new FailedPackageSet(null);
    }

    /// <summary>
    /// Retrieves the installed packages of the runtime libraries in a dependency context.
    /// </summary>
    /// <param name="dependencyContext">The loaded dependency context.</param>
    /// <param name="cancellationToken">A cancellation token.</param>
    /// <returns>The resolved packages, or <see langword="null" /> if any library could not be resolved.</returns>
    private async Task<IReadOnlyList<ResolvedPackage>?> CollectLibrariesAsync(DependencyContext dependencyContext, CancellationToken cancellationToken)
    {
        var runtimeDependencies = new List<ResolvedPackage>();
        var succeeded = true;
        // Package folders are looked up beneath the environment's extensions directory, and NuGet
        // messages are routed to this class's logger.
        var resolver = new MyPackagePathResolver(_filter.GetEnvironment().ExtensionsDirectory, new NuGetLoggerAdapter(_logger), true);

        foreach (var library in dependencyContext.RuntimeLibraries)
        {
            // NuGetVersion.Parse throws on a version string it cannot parse. A malformed library
            // version therefore propagates as an exception instead of producing a null result.
            var dependency = new PackageIdentity(library.Name, NuGetVersion.Parse(library.Version));
            var directory = resolver.MyGetInstalledPath(dependency, cancellationToken);
            if (directory == null)
            {
                _logger.LogDebug("Could not resolve metadata directory for library {Path}", library.Path);
                // The loop continues after a failure, so every unresolved library is logged. This
                // library itself is left out of the list.
                succeeded = false;
                continue;
            }

            using (var reader = new PackageFolderReader(directory))
            {
                // The filter selects the relevant files from the package's lib items. Every file
                // the filter expects from the library must appear among these group files.
                var groupFiles = _filter.GetGroupFiles(await reader.GetLibItemsAsync(cancellationToken).ConfigureAwait(false));

                // A null list from GetLibraryFiles counts as empty, so nothing is required of that
                // library.
                foreach (var item in _filter.GetLibraryFiles(library) ?? Enumerable.Empty<string>())
                {
                    if (!groupFiles.Contains(item))
                    {
                        _logger.LogDebug("Application for target framework {Item} is not supported library or loaded package {Dependency}.", item, dependency);
                        // Unlike a missing directory, this still adds the package below. Only the
                        // final result is discarded.
                        succeeded = false;
                    }
                }

                string? primaryFile = null;
                // A primary file is picked only when no filter name is set, or when the nuspec
                // tags contain that name, ignoring case. Example: library "Foo" with group file
                // "lib/net6.0/Foo.dll" gives the file name "Foo", which matches.
                if (_filter.Name == null || reader.NuspecReader.GetTags().Contains(_filter.Name, StringComparison.InvariantCultureIgnoreCase))
                {
                    primaryFile = groupFiles.FirstOrDefault(file => StringComparer.OrdinalIgnoreCase.Equals(Path.GetFileNameWithoutExtension(file), library.Name));
                }

                runtimeDependencies.Add(new ResolvedPackage(library.Name, library.Version, directory, primaryFile, groupFiles, library.Type, library.Dependencies.Select(o => o.Name)));
            }
        }

        // A single failed library turns the whole result into null.
        return succeeded ? runtimeDependencies : null;
    }
}
