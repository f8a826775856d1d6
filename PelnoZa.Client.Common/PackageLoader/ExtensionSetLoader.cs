/*
 * One dependency filter and one collector are built for each call and used by both paths. The
 * dependency-context set is tried only when a package path is given, and it is returned only when
 * it is valid. Otherwise the NuGet graph loader resolves the set, wrapped together with the same
 * filter.
 */
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace PelnoZa.Client.Common.PackageLoader
{
    /// <summary>
    /// Resolves a set of extension packages: from the dependency context at the package path where that holds
    /// them all, else from the NuGet sources.
    /// </summary>
    internal sealed class ExtensionSetLoader : IExtensionSetLoader
    {
        private readonly IContentPackageLoaderEnvironment environment;
        private readonly string name;
        private readonly string packagePath;

        public ExtensionSetLoader(IContentPackageLoaderEnvironment environment, string name, string packagePath)
        {
            this.environment = environment;
            this.name = name;
            this.packagePath = packagePath;
        }

        public async ValueTask<IInstallablePackageSet> ResolveExtensionsAsync(ISourceSettings sourceSettings,
            IEnumerable<PackageExtensionConfiguration> configurations, bool cacheResults, CancellationToken cancellationToken)
        {
            var logger = environment.LoggerFactory.CreateLogger(nameof(ExtensionSetLoader));
            // GetEntryAssembly can return null, and then this constructor throws
            // ArgumentNullException before anything is resolved.
            var dependencyFilter = new DependencyContextPackageLoader(Assembly.GetEntryAssembly(), name, environment, packagePath);
            var collector = new PackageDependencyCollector(configurations);
            if (packagePath != null)
            {
                // Exceptions from this preparation are not caught here, so they do not fall back
                // to NuGet.
                var fromContext = await new DependencyContextPackageSet(dependencyFilter, packagePath, logger)
                    .PrepareToLoadPackages(collector, cancellationToken).ConfigureAwait(false);
                // An invalid set is dropped, and its Exception is not passed on.
                if (fromContext.IsValid)
                {
                    return fromContext;
                }
            }

            // cacheResults reaches only the graph loader; the dependency-context path above
            // ignores it.
            var loader = new CompositePackageLoader(dependencyFilter, new PackageGraphLoader(sourceSettings, dependencyFilter, cacheResults, logger));
            return await loader.PrepareToLoadPackages(collector, cancellationToken).ConfigureAwait(false);
        }
    }
}
