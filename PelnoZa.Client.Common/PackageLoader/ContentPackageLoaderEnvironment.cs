/*
 * Read-only set of loader settings: the extensions directory, logger factory, default-load-context
 * flag and packages to force into that context. It also holds a package save mode chosen from app
 * settings when the object is built.
 */
namespace PelnoZa.Client.Common.PackageLoader
{
    using Microsoft.Extensions.Logging;
    using NuGet.Packaging;
    using System;
    using System.Collections.Generic;
    using System.IO;

    public class ContentPackageLoaderEnvironment : IContentPackageLoaderEnvironment
    {
        private readonly ILoggerFactory _loggerFactory;
        private readonly bool _useDefaultContext;
        private readonly string _extensionsDirectory;
        private readonly PackageSaveMode _packageSaveMode;
        private readonly IEnumerable<string> _packagesToForceLoadInDefaultContext;

        public ContentPackageLoaderEnvironment(string extensionsDirectory, ILoggerFactory loggerFactory, bool useDefaultContext, IEnumerable<string> packagesToForceLoadInDefaultContext)
        {
            // A relative path such as cache throws ArgumentException before any field is set.
            if(!Path.IsPathFullyQualified(extensionsDirectory))
            {
                throw new ArgumentException(PackageLoaderResources.ExtensionsDirectoryNotFullyQualified(), nameof(extensionsDirectory));
            }

            _loggerFactory = loggerFactory;
            _useDefaultContext = useDefaultContext;
            _extensionsDirectory = extensionsDirectory;
            // The sequence is stored as given, so a lazily evaluated one is enumerated again on
            // each use.
            _packagesToForceLoadInDefaultContext = packagesToForceLoadInDefaultContext;

            // With PackagesIncludeNupkg on, Defaultv3 also keeps the nupkg; otherwise only the
            // nuspec and extracted files are saved.
            _packageSaveMode = AppSettings.PackagesIncludeNupkg ? PackageSaveMode.Defaultv3 : PackageSaveMode.Nuspec | PackageSaveMode.Files;
        }
        public ILoggerFactory LoggerFactory => _loggerFactory;
        public bool UseDefaultContext => _useDefaultContext;
        public string ExtensionsDirectory => _extensionsDirectory;
        public PackageSaveMode PackageSaveMode => _packageSaveMode;
        public IEnumerable<string> PackagesToForceLoadInDefaultContext => _packagesToForceLoadInDefaultContext;
    }
}
