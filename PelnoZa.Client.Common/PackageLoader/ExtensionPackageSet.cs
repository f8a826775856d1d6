/*
 * Downloads and extracts a set of resolved NuGet dependencies, then picks one reference file per
 * package and classifies each package. InstallAsync works in two phases. A parallel phase reuses
 * an existing install or downloads and extracts the package, and stores a reader and its install
 * path in a concurrent map. A sequential phase then walks the dependencies in their given order
 * and reads that map. It filters each package's lib files, matches them against the core and
 * framework assembly sets, and builds a ResolvedPackage for each dependency.
 */
using NuGet.Common;
using NuGet.Configuration;
using NuGet.Frameworks;
using NuGet.Packaging;
using NuGet.Packaging.Core;
using NuGet.Packaging.Signing;
using NuGet.Protocol.Core.Types;
using NuGet.Versioning;
using System.Collections.Concurrent;
using System.Globalization;
using PelnoZa.Client.Common.PackageLoader;

internal sealed partial class ExtensionPackageSet(ISourceSettings settings,
	IDependencyFilter dependencyFilter,
	IEnumerable<SourcePackageDependencyInfo> dependencies,
	ISet<string> ignoredCoreAssemblies,
	ISet<string> ignoredFrameworkAssemblies,
	bool cleanCache,
	ILogger _logger) : IInstallablePackageSet
{
	/// <summary>
	/// One id per dependency in enumeration order; duplicates are kept.
	/// </summary>
	public IEnumerable<string> PackageIds => dependencies.Select(d => d.Id);

	public bool IsValid => true;

	public Exception Exception => null;

/// <summary>
/// OnProgressUpdate can be called from several worker threads at once during the parallel phase, so
/// the callback must tolerate concurrent calls.
/// </summary>
public async ValueTask<InstalledExtensionPackages> InstallAsync(CancellationToken cancellationToken, Action<string> OnProgressUpdate = null)
{
    // An empty dependency set returns an empty result without creating a cache context or touching
    // any source.
    if (!dependencies.Any())
    {
        return new InstalledExtensionPackages(dependencyFilter.GetEnvironment(), Array.Empty<IDisplayable>());
    }

    using (var cacheContext = new SourceCacheContext())
    {
        // Setting MaxAge to the current time makes every cached source response count as expired,
        // so metadata is fetched again.
        if (cleanCache) cacheContext.MaxAge = DateTimeOffset.UtcNow;

        // The same resolver is used for the lookup before extraction and after it, so the
        // re-queried path points at the folder that extraction wrote.
        var resolver = new MyPackagePathResolver(dependencyFilter.GetEnvironment().ExtensionsDirectory, _logger, true);
        var extractionContext = new PackageExtractionContext(dependencyFilter.GetEnvironment().PackageSaveMode,
                                                             XmlDocFileSaveMode.Skip,
                                                             ClientPolicyContext.GetClientPolicy(settings.NuGetSettings, _logger),
                                                             _logger);

        var frameworkReducer = new FrameworkReducer();
        var dependentPackages = new List<ResolvedPackage>();
        int count = 0;

        // The Concurrent Download and Extraction Phase
        // This runs in parallel
        ParallelOptions parallelOptions = new ParallelOptions
        {
            MaxDegreeOfParallelism = Environment.ProcessorCount,
            CancellationToken = cancellationToken
        };

        // The sequential phase reads this with the indexer, so a dependency without an entry there
        // throws KeyNotFoundException.
        var packageDataMap = new ConcurrentDictionary<SourcePackageDependencyInfo, (PackageReaderBase Reader, string InstallPath)>();

        await Parallel.ForEachAsync(dependencies, parallelOptions, async (package, ct) =>
        {
            // Interlocked keeps the counter correct across threads; numbers follow start order,
            // not list order, and Count() enumerates the dependencies again on each call.
            string logPrefix = $"{Interlocked.Increment(ref count)} of {dependencies.Count()} - {package.Id} {package.Version}";
            OnProgressUpdate?.Invoke(logPrefix);

            // A null path means the package is not installed yet, which leads to a download and
            // extraction.
            string installPath = resolver.MyGetInstalledPath(package, ct);

            PackageReaderBase reader;

            if (installPath is null)
            {
                var downloadResource = await package.Source.GetResourceAsync<DownloadResource>(cancellationToken).ConfigureAwait(false);

                OnProgressUpdate?.Invoke($"{logPrefix} Retrieving!");

                using var downloadResult = await downloadResource.GetDownloadResourceResultAsync( 
												  				  package, 
											      				  new PackageDownloadContext(cacheContext), 
												  				  SettingsUtility.GetGlobalPackagesFolder(settings.NuGetSettings), 
												  				  _logger, 
												  				  cancellationToken).ConfigureAwait(false);

                _logger.LogInformation($"Package source: {downloadResult.Status} for " +
                                                       $"{package.Id} {package.Version}. Source {package.Source}");

                OnProgressUpdate?.Invoke($"{logPrefix} Extracting!");
                await PackageExtractor.ExtractPackageAsync(downloadResult.PackageSource, 
														   downloadResult.PackageStream, 
														   resolver, 
														   extractionContext, 
														   cancellationToken).ConfigureAwait(false);

                // The path is looked up again because it is only known once extraction has
                // finished.
                installPath = resolver.MyGetInstalledPath(package, cancellationToken);
                reader = new PackageFolderReader(installPath);
            }
            else
            {
                // A package installed without its archive (PACKAGES_INCLUDE_NUPKG false) is read from its folder.
                string packageFilePath = Path.Combine(installPath, resolver.GetPackageFileName(package));
                reader = File.Exists(packageFilePath) ? new PackageArchiveReader(packageFilePath) : new PackageFolderReader(installPath);
            }

            // Store data so subsequent sequential logic doesn't have to re-lookup paths
            packageDataMap.TryAdd(package, (reader, installPath));
        }).ConfigureAwait(false);

        // Sequential Decision & File Location
        count = 0;
        // The counter is reset so progress numbering starts again at 1 for this phase, which
        // follows the original dependency order.
        foreach (var package in dependencies)
        {
            OnProgressUpdate?.Invoke($"{++count} of {dependencies.Count()} - {package.Id} {package.Version}");

            var data = packageDataMap[package];

            // The using disposes each stored reader at the end of its iteration, so every reader
            // in the map is read once.
            using var reader = data.Reader;
            var installPath = data.InstallPath;
            var libItemGroup = await reader.GetLibItemsAsync(cancellationToken).ConfigureAwait(false);
            var referenceItemGroup = dependencyFilter.GetGroupFiles(libItemGroup);
			string file = null;

            // With no filter name every package passes; otherwise this is a case-insensitive
            // substring test on the tags string, so a name "ui" matches the tags "gui tools".
            if (dependencyFilter.Name is null || reader.NuspecReader.GetTags().Contains(dependencyFilter.Name, StringComparison.InvariantCultureIgnoreCase))
            {
                // Core names win over framework names; matching uses the bare file name, so
                // "lib/net8.0/Foo.Bar.dll" is compared as "Foo.Bar".
                file = referenceItemGroup.FirstOrDefault(r => ignoredCoreAssemblies.Contains(Path.GetFileNameWithoutExtension(r)));
                if (file is null)
                {
                    file = referenceItemGroup.Where(r => ignoredFrameworkAssemblies.Contains(Path.GetFileNameWithoutExtension(r))).FirstOrDefault();

                    if (file is not null)
                    {
                        _logger.LogDebug($"Using Framework Dll: {file} based on {installPath}");
                    }
                }
                else
                {
                    _logger.LogDebug($"Using Core Dll: {file} based on {package.Id} {package.Version}");
                }
            }

            // The file stays null when the tag test fails or when no file name is in either set.
            if (file is null)
            {
                 _logger.LogDebug($"Could not locate any files files ignoring {package.Id} {package.Version}. " +
                                $"For files: {string.Join(", ", referenceItemGroup)}");
            }

            // Classification goes by package id, not by the chosen file; an id found in both sets
            // becomes "local".
            string packageSourceInstalled = "FrameworkOrIgnore";
            if (ignoredCoreAssemblies.Contains(package.Id))
            {
                packageSourceInstalled = "local";
            }
            else if (ignoredFrameworkAssemblies.Contains(package.Id))
            {
                packageSourceInstalled = "framework";
            }

            // Only "local" packages have their chosen file checked on disk, and a failed check
            // stops the whole install.
            if (packageSourceInstalled == "local" && !IsPackageFileInstalled(_logger, file, installPath))
            {
                throw new ExtensionLoadException(string.Format(CultureInfo.CurrentCulture, PackageLoaderResources.PackageNotInstalledCorrectly(), package.Id));
            }

            // The version is normalized, so 1.0 is stored as "1.0.0".
            dependentPackages.Add(new ResolvedPackage(package.Id,
                                                       package.Version.ToNormalizedString(),
                                                       installPath,
                                                       file,
                                                       referenceItemGroup,
                                                       packageSourceInstalled,
                                                       package.Dependencies.Select(r => r.Id)));
        }

        return new InstalledExtensionPackages(dependencyFilter.GetEnvironment(), dependentPackages);
    }
}
}
