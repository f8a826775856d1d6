using System;
using System.IO;
using System.Linq;
using Microsoft.Extensions.DependencyModel;
using NuGet.Versioning;

internal sealed partial class DependencyContextPackageSet
{
    /// <summary>
    /// Reads the dependency context recorded at the context path (a .deps.json file).
    /// </summary>
    /// <returns>The context, or <see langword="null" /> where there is none.</returns>
    private DependencyContext? GetDependencyContext()
    {
        // A missing file gives null rather than an exception, and callers treat that as having no
        // context.
        if (!File.Exists(_contextPath))
        {
            return null;
        }

        using var stream = File.OpenRead(_contextPath);
        using var reader = new DependencyContextJsonReader();
        return reader.Read(stream);
    }

    /// <summary>
    /// Whether the context holds every package that the collector asks for, in its version range.
    /// </summary>
    private static bool MatchesPackageFilter(PackageDependencyCollector packageFilter, DependencyContext context)
    {
        // Holds for an empty request list. Each requested package needs a same-named library
        // (case-insensitive) whose version lies in the range. A malformed range or version makes
        // Parse throw.
        return packageFilter.GetPackageConfigurations().All(configuration => context.RuntimeLibraries.Any(library =>
            StringComparer.OrdinalIgnoreCase.Equals(library.Name, configuration.Package)
            && VersionRange.Parse(configuration.Version).Satisfies(NuGetVersion.Parse(library.Version))));
    }
}
