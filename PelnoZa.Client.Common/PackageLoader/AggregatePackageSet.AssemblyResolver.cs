/*
 * Passes installed packages to AssemblyResolver for resolving their assemblies by name.
 */
using System.Collections.Generic;

internal sealed partial class AggregatePackageSet
{
    private static void RegisterAssemblyResolver(IEnumerable<IDisplayable> installed) => AssemblyResolver.Register(installed);
}
