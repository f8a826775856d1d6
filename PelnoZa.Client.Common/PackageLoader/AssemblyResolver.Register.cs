/*
 * Register maps each package's .dll assets from file name to full path, then swaps in the new map.
 * The first call also hooks Resolve onto the default context's Resolving event. Resolve first
 * serves the load-context assembly itself, then looks the name up in the map. Each entry loads its
 * file on first use and keeps the result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;

internal static partial class AssemblyResolver
{
    /// <summary>
    /// Records the assemblies of the installed packages, so that the default context resolves them by name.
    /// </summary>
    internal static void Register(IEnumerable<IDisplayable> packages)
    {
        // Starts from a copy of the earlier map, so a later call keeps earlier entries; names
        // match case-insensitively, and a later file with the same name replaces the earlier one.
        var entries = new Dictionary<string, AssemblyEntry>(extensionPackageAssemblies ?? new(), StringComparer.OrdinalIgnoreCase);
        foreach (var package in packages)
        {
            foreach (var asset in package.GetAssetPaths().Where(path => path.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)))
            {
                // A relative asset is resolved against the install path: "lib/A.dll" under "C:\p"
                // gives the key "A" and the path "C:\p\lib\A.dll".
                entries[Path.GetFileNameWithoutExtension(asset)] = new AssemblyEntry(Path.GetFullPath(asset, package.GetInstallPath()));
            }
        }

        // A null map means this is the first call, so the handler is added only once.
        if (extensionPackageAssemblies == null)
        {
            AssemblyLoadContext.Default.Resolving += Resolve;
        }
        extensionPackageAssemblies = entries;
    }

    private static Assembly? Resolve(AssemblyLoadContext context, AssemblyName assemblyName)
    {
        // While an entry is loading, any Resolving event raised during that load gets null instead
        // of re-entering.
        if (resolving)
        {
            return null;
        }
        if (assemblyName.Name == ExtensionPackageLoadContextAssembly.GetName().Name)
        {
            return ExtensionPackageLoadContextAssembly;
        }
        if (extensionPackageAssemblies?.TryGetValue(assemblyName.Name!, out var entry) != true)
        {
            return null;
        }

        resolving = true;
        try
        {
            return entry!.Resolve(context);
        }
        finally
        {
            resolving = false;
        }
    }

    private sealed partial class AssemblyEntry
    {
        /// <summary>
        /// The first context that resolves the entry keeps the assembly for all later calls.
        /// </summary>
        internal Assembly Resolve(AssemblyLoadContext context) => resolvedAssembly ??= context.LoadFromAssemblyPath(assemblyPath);
    }
}
