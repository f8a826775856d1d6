/*
 * Implements IDependencyFilter from the calling assembly's dependency context. The target
 * framework is the host's framework plus this library's platform. Package files come from the
 * group nearest to that framework. Dependencies that the host already lists are filtered out.
 */
using Microsoft.Extensions.DependencyModel;
using NuGet.Frameworks;
using NuGet.Packaging;
using NuGet.Packaging.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Versioning;
using PelnoZa.Client.Common.PackageLoader;

sealed class DependencyContextPackageLoader : IDependencyFilter
{
    readonly FrameworkReducer frameworkReducer;
    readonly DependencyContext dependencyContext;
    readonly NuGetFramework targetFramework;
    readonly string packagePath;
    readonly IContentPackageLoaderEnvironment contentPackageLoaderEnvironment;
    readonly string contentPackageTag;
    public DependencyContextPackageLoader(Assembly callingAssembly, string _contentPackageTag, IContentPackageLoaderEnvironment _contentPackageLoaderEnvironment, string _packagePath)
    {
        if (callingAssembly == null)
        {
            throw new ArgumentNullException(nameof(callingAssembly));
        }
        // Set before the framework is parsed, because GetRuntimeFrameworkName reads it; the later
        // uses guard against a null context.
        dependencyContext = DependencyContext.Load(callingAssembly);
        contentPackageTag = _contentPackageTag;
        targetFramework = NuGetFramework.Parse(GetRuntimeFrameworkName(), DefaultFrameworkNameProvider.Instance);
        frameworkReducer = new FrameworkReducer();
        contentPackageLoaderEnvironment = _contentPackageLoaderEnvironment;
        packagePath = _packagePath;
    }

    public string Name => contentPackageTag;

    public IContentPackageLoaderEnvironment GetEnvironment() => contentPackageLoaderEnvironment;

    public NuGetFramework GetTargetFramework() => targetFramework;

    // The items of the group nearest to the target framework.
    public IReadOnlyList<string> GetGroupFiles(IEnumerable<FrameworkSpecificGroup> groups)
    {
        // GetNearest gives null when no group is compatible, or when there are no groups; then no
        // group equals it, and the result is an empty list.
        var nearest = frameworkReducer.GetNearest(targetFramework, groups.Select(group => group.TargetFramework));
        return groups.Where(group => group.TargetFramework.Equals(nearest)).SelectMany(group => group.Items).ToList();
    }

    /// <summary>
    /// Default assets are the runtime assembly groups that have no runtime identifier.
    /// </summary>
    public IEnumerable<string> GetLibraryFiles(RuntimeLibrary library) => library.RuntimeAssemblyGroups.GetDefaultAssets();

    // A dependency that the host already carries is not installed again.
    public bool IsDependencyIncluded(PackageDependency dependency)
    {
        // The id is compared case-insensitively and the version is ignored; with no context, null
        // != true holds, so every dependency is included.
        return dependencyContext?.RuntimeLibraries.Any(library => StringComparer.OrdinalIgnoreCase.Equals(library.Name, dependency.Id)) != true;
    }

    // The host's framework, on the platform that this library is built for (net10.0-windows).
    private string GetRuntimeFrameworkName()
    {
        // Falls back to the app's framework name when there is no context;
        // ".NETCoreApp,Version=v10.0" becomes "net10.0".
        var framework = NuGetFramework.Parse(dependencyContext?.Target.Framework ?? AppContext.TargetFrameworkName).GetShortFolderName();
        var platform = typeof(DependencyContextPackageLoader).Assembly.GetCustomAttribute<TargetPlatformAttribute>()?.PlatformName;
        // A platform name of "Windows" gives "net10.0-windows"; with no platform attribute, the
        // bare framework name is used.
        return platform == null ? framework : $"{framework}-{platform.ToLowerInvariant()}";
    }
}
