using Microsoft.Extensions.DependencyModel;
using Microsoft.Extensions.Logging;
using NuGet.Configuration;
using NuGet.Frameworks;
using NuGet.Packaging;
using NuGet.Packaging.Core;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace PelnoZa.Client.Common.PackageLoader
{
    /// <summary>
    /// A class that a content package implements to be loaded by the <see cref="ClientPackageResolver"/>.
    /// </summary>
    public interface IContentPackageLoader
    {
    }

    /// <summary>
    /// Where and how the packages are installed and loaded.
    /// </summary>
    public interface IContentPackageLoaderEnvironment
    {
        ILoggerFactory LoggerFactory { get; }
        bool UseDefaultContext { get; }
        string ExtensionsDirectory { get; }
        PackageSaveMode PackageSaveMode { get; }
        IEnumerable<string> PackagesToForceLoadInDefaultContext { get; }
    }

    /// <summary>
    /// The NuGet settings and package sources to resolve from.
    /// </summary>
    public interface ISourceSettings
    {
        ISettings NuGetSettings { get; }
        IPackageSourceProvider NugetSourceProvider { get; }
    }

    /// <summary>
    /// A resolved set of packages, ready to install.
    /// </summary>
    public interface IInstallablePackageSet
    {
        IEnumerable<string> PackageIds { get; }
        bool IsValid { get; }
        Exception Exception { get; }
        /// <summary>
        /// Progress defaults to null, so implementations must accept a call with no progress
        /// callback.
        /// </summary>
        ValueTask<InstalledExtensionPackages> InstallAsync(CancellationToken cancellationToken, Action<string> progress = null);
    }

    /// <summary>
    /// Internal, so resolution stays in this assembly; outside callers only see the
    /// IInstallablePackageSet it yields.
    /// </summary>
    internal interface IExtensionSetLoader
    {
        ValueTask<IInstallablePackageSet> ResolveExtensionsAsync(ISourceSettings sourceSettings,
            IEnumerable<PackageExtensionConfiguration> configurations, bool cacheResults, CancellationToken cancellationToken);
    }

    /// <summary>
    /// Internal like IExtensionSetLoader; it turns a PackageDependencyCollector into an
    /// IInstallablePackageSet.
    /// </summary>
    internal interface IPackageSetLoader
    {
        ValueTask<IInstallablePackageSet> PrepareToLoadPackages(PackageDependencyCollector collector, CancellationToken cancellationToken);
    }

    /// <summary>
    /// Decides which dependencies and which files of a package are loaded.
    /// </summary>
    internal interface IDependencyFilter
    {
        // Only packages whose tags hold this name have a primary file; null takes every package.
        string Name { get; }
        IContentPackageLoaderEnvironment GetEnvironment();
        NuGetFramework GetTargetFramework();
        IReadOnlyList<string> GetGroupFiles(IEnumerable<FrameworkSpecificGroup> groups);
        IEnumerable<string> GetLibraryFiles(RuntimeLibrary library);
        bool IsDependencyIncluded(PackageDependency dependency);
    }
}
