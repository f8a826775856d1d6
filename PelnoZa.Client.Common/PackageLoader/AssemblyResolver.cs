/*
 * Keeps shared resolver state: the assembly declaring this type, a string-keyed table of entries
 * that pair a path with a lazily set assembly, and a per-thread flag.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

internal static partial class AssemblyResolver
{
    private static readonly Assembly ExtensionPackageLoadContextAssembly;
    private static volatile Dictionary<string, AssemblyEntry>? extensionPackageAssemblies;

    /// <summary>
    /// Each thread gets its own copy, starting false.
    /// </summary>
    [ThreadStatic]
    private static bool resolving;

    static AssemblyResolver()
    {
        ExtensionPackageLoadContextAssembly = typeof(AssemblyResolver).Assembly;
    }

    private sealed partial class AssemblyEntry
    {
        private readonly string assemblyPath;
        private volatile Assembly? resolvedAssembly;

        internal AssemblyEntry(string assemblyPath)
        {
            this.assemblyPath = assemblyPath;
        }
    }
}
