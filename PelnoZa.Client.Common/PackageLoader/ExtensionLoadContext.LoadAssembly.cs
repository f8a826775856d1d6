using System.Linq;
using System.Reflection;
using System.Runtime.Loader;

internal sealed partial class ExtensionLoadContext
{
    internal Assembly LoadAssembly(string path, bool forceDefault) => LoadWithForceLoadDetection(path, forceDefault);

    /// <summary>
    /// Loads into the default context when forced or when the environment asks for it, else into this context;
    /// an assembly that the chosen context already holds is not loaded a second time.
    /// </summary>
    private Assembly LoadWithForceLoadDetection(string path, bool forceDefault)
    {
        // The conditional binds after the ||, so either flag selects the default context.
        AssemblyLoadContext context = forceDefault || _environment.UseDefaultContext ? Default : this;
        var name = AssemblyName.GetAssemblyName(path).Name;
        // Matches by simple name only, so an already loaded assembly with that name is returned
        // even if its version differs.
        return context.Assemblies.FirstOrDefault(assembly => assembly.GetName().Name == name) ?? context.LoadFromAssemblyPath(path);
    }
}
