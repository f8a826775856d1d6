using System.Collections.Generic;
using System.Linq;

namespace PelnoZa.Client.Common.PackageLoader
{
    /// <summary>
    /// The packages that an installable set installed, and the environment they were installed in.
    /// </summary>
    public sealed class InstalledExtensionPackages
    {
        private readonly IContentPackageLoaderEnvironment environment;
        private readonly IReadOnlyList<IDisplayable> packages;

        public InstalledExtensionPackages(IContentPackageLoaderEnvironment environment, IEnumerable<IDisplayable> packages)
        {
            this.environment = environment;
            // Copied once, so repeated enumeration never re-runs a lazy source sequence.
            this.packages = packages.ToList();
        }

        public IEnumerable<IDisplayable> Enumerate() => packages;

        /// <summary>
        /// The same list as Enumerate.
        /// </summary>
        public IEnumerable<IDisplayable> GetInstalledPackages() => packages;

        // The packages that were asked for by name: each must bring its extension assembly.
        public IEnumerable<IDisplayable> GetBuiltInPackages() => packages.Where(package => package is ResolvedPackage { IsBuiltIn: true });

        public IContentPackageLoaderEnvironment GetContentLoaderEnvironment() => environment;

        /// <summary>
        /// Loads the packages' assemblies and finds the classes that implement <typeparamref name="TExtensionEntryPoint"/>.
        /// </summary>
        public IEnumerable<ExtensionMetadata> LoadExtensionMetadatasFromPackages<TExtensionEntryPoint>()
        {
            // Every call builds a new load context and loads the assemblies again.
            var loadedExtensions = new LoadedExtensions<TExtensionEntryPoint>(this);
            loadedExtensions.LoadAssemblies();
            return loadedExtensions.GetExtensions();
        }
    }
}
