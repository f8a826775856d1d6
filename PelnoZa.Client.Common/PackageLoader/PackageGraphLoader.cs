/*
 * Turns the requested extension packages and extension-provider dependencies into an installable
 * package set by querying the configured NuGet repositories. PrepareToLoadPackages first picks a
 * concrete version for each request through ResolvePackageIdentity. ResolvePackage then walks each
 * chosen package's dependency tree, filling one shared dictionary of dependency info keyed by id
 * plus version. That dictionary feeds NuGet's PackageResolver, and the resolved identities are
 * mapped back to their entries and wrapped into an ExtensionPackageSet. Exceptions raised during
 * resolution are logged and turned into a FailedPackageSet instead of propagating.
 */
using NuGet.Common;
using NuGet.Configuration;
using NuGet.Frameworks;
using NuGet.Packaging;
using NuGet.Packaging.Core;
using NuGet.Protocol;
using NuGet.Protocol.Core.Types;
using NuGet.Resolver;
using NuGet.Versioning;
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using PelnoZa.Client.Common.PackageLoader;
using ILogger = NuGet.Common.ILogger;

/// <summary>
/// Loader that resolves packages and their dependencies from NuGet sources.
/// </summary>
internal sealed class PackageGraphLoader : IPackageSetLoader
{

    #region Local Variables

    private readonly ISourceSettings _sourceSettings;
    private readonly IDependencyFilter _dependencyFilter;
    /// <summary>
    /// When set, the cache context for each preparation gets its MaxAge set to the moment
    /// preparation starts; the flag is also handed on to the returned ExtensionPackageSet.
    /// </summary>
    private readonly bool _cacheNugetResults;
    private readonly ILogger _logger;
    /// <summary>
    /// Built once and shared by every lookup; its order is the order in which ResolvePackage tries
    /// repositories, where the first one that answers wins.
    /// </summary>
    private readonly IEnumerable<SourceRepository> _sourceRepository;

    #endregion

    #region Constructor

    public PackageGraphLoader(ISourceSettings sourceSettings,
        IDependencyFilter dependencyFilter,
        bool cacheNugetResults,
        Microsoft.Extensions.Logging.ILogger logger)
    {
        _sourceSettings = sourceSettings;
        _dependencyFilter = dependencyFilter;
        _cacheNugetResults = cacheNugetResults;
        // NuGet APIs take their own ILogger, so the Microsoft logger is wrapped once and reused
        // for every NuGet call.
        _logger = new NuGetLoggerAdapter(logger);
        // Each repository gets the core V3 resource providers, so FindPackageByIdResource and
        // DependencyInfoResource can be requested from it later.
        var sourceRepositoryProvider = new SourceRepositoryProvider( _sourceSettings.NugetSourceProvider, Repository.Provider.GetCoreV3());
        _sourceRepository = sourceRepositoryProvider.GetRepositories();
            
    }

    #endregion

    #region Function Defintiions

    public async ValueTask<IInstallablePackageSet> PrepareToLoadPackages(PackageDependencyCollector dependencyCollector, CancellationToken cancellationToken)
    {
        // With nothing requested, no repository is contacted and an empty set carrying only the
        // filter's environment is returned.
        if (!dependencyCollector.GetPackageConfigurations().Any() && dependencyCollector.GetExtensionProviderDependencies().Count == 0)
        {
            return new EmptyPackageSet(_dependencyFilter.GetEnvironment());
        }

        using SourceCacheContext cacheContext = new SourceCacheContext();
        if (_cacheNugetResults)
        {
            cacheContext.MaxAge = DateTimeOffset.UtcNow;
        }

        // The try covers every network step, including the ExtensionLoadException thrown below, so
        // an unresolvable request ends as a logged FailedPackageSet rather than an exception for
        // the caller.
        try
        {
            // Shared across all requests and the parallel recursion in ResolvePackage, hence a
            // concurrent dictionary; a package reached from several roots is fetched once.
            ConcurrentDictionary<string, SourcePackageDependencyInfo> availablePackageDependencyInfo = new(); //For cache-ing results.
            // Configured packages and extension providers are tracked apart because
            // ExtensionPackageSet receives them as separate sets, while requestedPackages lists
            // both as resolver targets.
            HashSet<string> explicitlyRequestedPackages = new();
            HashSet<string> extensionCategoryProviders = new();

            List<string> requestedPackages = new();

            foreach (var configuration in dependencyCollector.GetPackageConfigurations())
            {
                var identity = await ResolvePackageIdentity(configuration, cacheContext, _sourceRepository, cancellationToken).ConfigureAwait(false);
                if (identity == null)
                {
                    // Package could not be resolved
                    throw new ExtensionLoadException(string.Format(CultureInfo.CurrentCulture, PackageLoaderResources.PackageResolverException_CouldNotFindPackage, configuration.Package));
                }

                explicitlyRequestedPackages.Add(identity.Id);
                requestedPackages.Add(identity.Id);

                // Here we get the dependencies of the package
                await ResolvePackage(identity, cacheContext, _logger, _sourceRepository, availablePackageDependencyInfo, cancellationToken)
                    .ConfigureAwait(false);
            }

            foreach (var dependency in dependencyCollector.GetExtensionProviderDependencies())
            {
                // Extension-provider dependencies always allow prerelease versions, whereas
                // configured packages follow their PreRelease setting.
                var identity = await ResolvePackageIdentity(dependency.Id, dependency.VersionRange, true, cacheContext, _sourceRepository, cancellationToken).ConfigureAwait(false);

                if (identity == null)
                {
                    // Package could not be resolved
                    throw new ExtensionLoadException(string.Format(CultureInfo.CurrentCulture, PackageLoaderResources.PackageResolverException_CouldNotFindPackageForExtensionProviderPackage, dependency.Id));
                }

                extensionCategoryProviders.Add(identity.Id);
                requestedPackages.Add(identity.Id);

                // Here we get the dependencies of the package
                await ResolvePackage(identity, cacheContext, _logger, _sourceRepository, availablePackageDependencyInfo, cancellationToken)
                    .ConfigureAwait(false);
            }

            // Lowest behavior makes the resolver prefer the lowest version satisfying each range;
            // it chooses only among collected entries, so a dependency ResolvePackage could not
            // fetch is unavailable here.
            PackageResolverContext resolverContext = new PackageResolverContext(
                DependencyBehavior.Lowest,
                requestedPackages,
                explicitlyRequestedPackages,
                Enumerable.Empty<PackageReference>(),
                Enumerable.Empty<PackageIdentity>(),
                availablePackageDependencyInfo.Values,
                _sourceRepository.Select(x => x.PackageSource),
                _logger
            );

            var resolver = new PackageResolver();

            // Each resolved identity is mapped back to its collected info; Single needs exactly
            // one match and throws otherwise. The Select is lazy, so this lookup runs only when
            // packagesToInstall is enumerated.
            var packagesToInstall = resolver.Resolve(resolverContext, cancellationToken)
                .Select(p => availablePackageDependencyInfo.Values.Single(x => PackageIdentityComparer.Default.Equals(x, p)));

            return new ExtensionPackageSet(_sourceSettings, _dependencyFilter, packagesToInstall, explicitlyRequestedPackages, extensionCategoryProviders, _cacheNugetResults, _logger);
        }
        catch (Exception e)
        {
            _logger.LogError($"{Resources.NugetError_CouldNotGetPackage}: {Resources.NugetError_NugetExceptionOccurred}{e}");
            return new FailedPackageSet(e);
        }
    }


    /// <summary>
    /// Finds the best matching package identity for the given id and version range across the repositories.
    /// </summary>
    private async Task<PackageIdentity?> ResolvePackageIdentity(string packageId, VersionRange versionRange, bool includePrelease, SourceCacheContext cacheContext,  IEnumerable<SourceRepository> repositories, CancellationToken token)
    {
        // Stays null until some repository yields a matching version, so null means none had one
        // or every repository failed.
        PackageIdentity? ret = null;

        foreach (var repository in repositories)
        {
            try
            {
                NuGetVersion? version = null;

                var resource = await repository.GetResourceAsync<FindPackageByIdResource>().ConfigureAwait(false);

                var packageVersions = (await resource.GetAllVersionsAsync(
                    packageId,
                    cacheContext,
                    _logger,
                    token).ConfigureAwait(false)).ToList();

                // Without a range the highest permitted version is picked, and if prereleases were
                // excluded, a prerelease newer than the latest stable still wins. Example: 1.0.0,
                // 1.1.0 and 2.0.0-beta with includePrelease false give 1.1.0 first, then
                // 2.0.0-beta replaces it. When prereleases are allowed the highest version is
                // already taken, so nothing newer exists.
                if (versionRange == null)
                {
                    version = packageVersions.OrderBy(x => x).LastOrDefault(x => includePrelease || x.IsPrerelease == false);
                    if (version is not null)
                    {
                        // Searches in the order the source returned versions, unsorted, so with
                        // several newer prereleases the first listed is taken.
                        var prelease = packageVersions.FirstOrDefault(v => v.IsPrerelease && v > version);
                        if (prelease is not null)
                        {
                            _logger.LogDebug($"{Resources.NugetResolver_IncludingPreleaseVersionsInResolution}: {Resources.NugetResolver_SelectedPreviewPackage}{packageId} {prelease.OriginalVersion} because {version.OriginalVersion} is the latest non-preview version of the package, from {Resources.NugetError_SourceProvider}{repository.PackageSource.Source}.");
                            version = prelease;
                        }
                    }

                }
                else
                {
                    // Versions are filtered before matching, so prereleases reach FindBestMatch
                    // only when includePrelease is set.
                    var bestMatch = versionRange.FindBestMatch(packageVersions.Where(x => includePrelease || x.IsPrerelease == false));
                    version = bestMatch;
                }

                // Results are merged across repositories: without a range the higher version wins;
                // with a range, IsBetter decides whether this repository's match replaces the
                // earlier one.
                if (version != null)
                {
                    if (ret == null)
                    {
                        ret = new PackageIdentity(packageId, version);
                    }
                    else if (versionRange == null)
                    {
                        if (version > ret.Version)
                        {
                            ret = new PackageIdentity(packageId, version);
                        }
                    }
                    else if (versionRange.IsBetter(ret.Version, version))
                    {
                        ret = new PackageIdentity(packageId, version);
                    }
                }
            }
            catch (Exception e)
            {
                // A failing repository is logged and skipped so the remaining ones can still
                // supply a version.
                _logger.LogError($"{Resources.NugetResolver_IncludingPreleaseVersionsInResolution}: {Resources.NugetError_SourceProvider}{repository.PackageSource.Source}: {e.Message}");
            }
        }

        return ret;
    }

    /// <summary>
    /// Attempts to resolve a package from our list of repositories
    /// </summary>
    private Task<PackageIdentity?> ResolvePackageIdentity(PackageExtensionConfiguration configuration,  SourceCacheContext cacheContext, IEnumerable<SourceRepository> repositories, CancellationToken token) => ResolvePackageIdentity(configuration.Package, VersionRange.Parse(configuration.Version), configuration.PreRelease, cacheContext, repositories, token);

    /// <summary>
    /// Resolves the dependency info of a package and, recursively, of its dependencies.
    /// </summary>
    private async Task ResolvePackage(
        PackageIdentity package,
        SourceCacheContext cacheContext,
        ILogger logger,
        IEnumerable<SourceRepository> repositories,
        ConcurrentDictionary<string, SourcePackageDependencyInfo> availablePackages,
        CancellationToken token)
    {
        // The key is plain concatenation of id and version text, e.g. "Foo" and 1.2.0 give
        // "Foo1.2.0"; it marks a package as visited, stopping cycles and repeated fetches.
        string packageIdKey = package.Id + package.Version;
        // This check and the TryAdd below are separate steps, so parallel branches may both fetch
        // the same package; TryAdd keeps the first entry stored.
        if (availablePackages.Keys.Contains(packageIdKey))
        {
            // Already resolved
            return;
        }

        foreach (var repository in repositories)
        {
            try
            {
                var resource = await repository.GetResourceAsync<DependencyInfoResource>().ConfigureAwait(false);
                var dependencyInfo = await resource.ResolvePackage(
                    package,
                    _dependencyFilter.GetTargetFramework(),
                    cacheContext,
                    logger,
                    token).ConfigureAwait(false);

                // A repository without this exact package yields null and the next one is tried;
                // if none has it, no entry is added and the resolver never sees the package.
                if (dependencyInfo == null)
                {
                    continue;
                }

                // Dependencies rejected by the filter are dropped here, so they are neither
                // recursed into nor offered to the resolver.
                SourcePackageDependencyInfo packageInfo = new(
                    dependencyInfo.Id,
                    dependencyInfo.Version,
                    dependencyInfo.Dependencies.Where(x => _dependencyFilter.IsDependencyIncluded(x)),
                    dependencyInfo.Listed,
                    dependencyInfo.Source
                );
                availablePackages.TryAdd(packageIdKey, packageInfo);

                //Recurse
                var parallelOptions = new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount, CancellationToken = token};
                // Each dependency is followed at its range's minimum version, in parallel up to
                // the processor count per level; nested levels start their own parallel loops.
                await Parallel.ForEachAsync(packageInfo.Dependencies, parallelOptions, async (dependency, _) => {
                    await ResolvePackage(
                    new PackageIdentity(dependency.Id, dependency.VersionRange.MinVersion),
                    cacheContext,
                    logger,
                    repositories,
                    availablePackages,
                    token).ConfigureAwait(false);
                }).ConfigureAwait(false);
                // The first repository returning dependency info ends the search; later
                // repositories are not queried for this package.
                return;
            }
            catch (Exception e)
            {
                // Exceptions from the recursion above also land here, so after logging the next
                // repository is tried even though this package's entry may already be stored.
                logger.LogError($"{Resources.NugetError_ProblemResolvingPackageIdentityById}: {Resources.NugetError_SourceProvider}{repository.PackageSource.Source}: {e.Message}");
            }
        }
    }

    #endregion
}
