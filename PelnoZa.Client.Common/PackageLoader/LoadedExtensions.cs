/*
 * Finds and creates extension entry points of type TExtensionEntryPoint from installed packages,
 * loading their assemblies into a dedicated, unloadable load context. The constructor creates that
 * context. LoadAssemblies walks the installed packages, records an ExtensionMetadata for each
 * concrete exported type assignable to the entry point, and then hooks resolvers that probe the
 * folders of those assemblies for managed and native dependencies. Construct later builds
 * instances from the recorded metadata, filling constructor parameters from the environment.
 * Unload drops the context and forces collections until its weak reference dies or ten rounds
 * pass.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Loader;

namespace PelnoZa.Client.Common.PackageLoader
{
    public sealed class LoadedExtensions<TExtensionEntryPoint>
    {
        /// <summary>
        /// Filled by LoadAssemblies with one entry per entry-point type found, so a package
        /// exporting several such types adds several entries.
        /// </summary>
        private readonly List<ExtensionMetadata> metadataList = new();
        private readonly ILogger logger;
        /// <summary>
        /// Display names of built-in packages. A built-in package that yields no assembly path or
        /// no entry-point type makes loading fail instead of being skipped.
        /// </summary>
        private readonly IReadOnlyList<string> builtInPackageNames;
        private readonly InstalledExtensionPackages installedExtensionPackages;
        /// <summary>
        /// Tracks the load context without keeping it alive, so Unload can tell when the collector
        /// has actually reclaimed it.
        /// </summary>
        private readonly WeakReference alcWeakRef;
        /// <summary>
        /// Unload sets this to null, so LoadAssemblies has to run before Unload.
        /// </summary>
        private ExtensionLoadContext alc;
        private bool unloaded;
        private readonly IContentPackageLoaderEnvironment contentPackageLoaderEnvironment;

        internal LoadedExtensions(InstalledExtensionPackages installedExtensionPackages)
        {
            unloaded = false;
            var builtInPackages = installedExtensionPackages.GetBuiltInPackages();
            contentPackageLoaderEnvironment = installedExtensionPackages.GetContentLoaderEnvironment();
            // The environment has to be assigned on the previous line, because GetEnvironment
            // reads that field here for the logger factory and again below for the load context.
            logger = this.GetEnvironment().LoggerFactory.CreateLogger(nameof(LoadedExtensions<TExtensionEntryPoint>));
            builtInPackageNames = builtInPackages.Select(x => x.GetDisplayName()).ToList();
            this.installedExtensionPackages = installedExtensionPackages;
            alc = new ExtensionLoadContext(this.GetEnvironment(), this.installedExtensionPackages);
            // The weak reference is taken while the strong field still holds the context. After
            // Unload clears the field, only objects held elsewhere can keep the context alive.
            alcWeakRef = new WeakReference(alc);
        }

        internal IContentPackageLoaderEnvironment GetEnvironment() => contentPackageLoaderEnvironment;

        internal IEnumerable<IDisplayable> GetPackages() => installedExtensionPackages.GetInstalledPackages();
        internal IEnumerable<ExtensionMetadata> GetExtensions() => metadataList;
        internal void LoadAssemblies()
        {
            // Holds the folders of assemblies that produced an entry point. Packages without one
            // are never probed for dependencies. A folder is added once per entry-point type, so
            // it can appear more than once.
            List<string> assemblyFolders = new List<string>();

            foreach (var package in installedExtensionPackages.GetInstalledPackages())
            {
                // A package with no assembly path is skipped, unless it is built in, in which case
                // loading stops with an exception.
                if (package.Path == null)
                {
                    this.ValidatePackageIfPresentInBuiltInList(package);
                    continue;
                }

                // A relative package path is resolved against the package root, and an absolute
                // one is returned unchanged. For example, "lib/ext.dll" under root "/pkgs/a"
                // becomes "/pkgs/a/lib/ext.dll".
                var assemblyPath = Path.GetFullPath(package.Path, package.GetPackageRootFolder());

                // The second argument is true when the package's display name appears in the
                // environment's PackagesToForceLoadInDefaultContext.
                var loadedExtensionAssembly = alc.LoadAssembly(assemblyPath, GetEnvironment().PackagesToForceLoadInDefaultContext.Contains(package.GetDisplayName()));

                // Only public, concrete classes assignable to the entry-point type qualify.
                // Interfaces, abstract bases and non-exported types are ignored.
                IEnumerable<Type> types = loadedExtensionAssembly.GetExportedTypes()
                    .Where(exportedType => exportedType.IsClass && !exportedType.IsAbstract && typeof(TExtensionEntryPoint).IsAssignableFrom(exportedType));
                // DefaultIfEmpty turns an empty match into a single null element. That way an
                // assembly without entry points still reaches the built-in check below.
                foreach (var type in types.DefaultIfEmpty())
                {
                    if (type is null)
                    {
                        this.ValidatePackageIfPresentInBuiltInList(package);
                        continue;
                    }

                    // Picks the first public constructor whose parameters are all supported types.
                    // A parameterless constructor passes because it has no parameter to reject.
                    var ctor = type.GetConstructors().FirstOrDefault(constructor => ValidateConstructor(constructor)) ??
                        throw new ExtensionLoadException(string.Format(CultureInfo.CurrentCulture, PackageLoaderResources.PackageLoader_MissingDefaultConstructor, package.GetDisplayName(), typeof(TExtensionEntryPoint).Name));

                    metadataList.Add(new ExtensionMetadata(package.GetDescription(), assemblyPath, type.Namespace, type.Name, type, ctor, package, GetEnvironment()));

                    assemblyFolders.Add(Path.GetDirectoryName(assemblyPath));
                }
            }

            // The runtime raises Resolving when normal resolution of a dependency fails. For a
            // dependency named Foo, each collected folder is probed for Foo.dll in order, and the
            // first existing file is loaded. Null means no folder had it.
            alc.Resolving += (ctx, assemblyName) =>
            {
                logger.LogDebug($"==> {nameof(ExtensionLoadContext)} Resolving {assemblyName}");
                // Select is lazy, so FirstOrDefault stops at the first folder that yields an
                // assembly, and later folders are neither probed nor loaded.
                return assemblyFolders
                        .Select(folder => Path.Combine(folder, assemblyName.Name + ".dll"))
                        .Select(path =>
                        {
                            logger.LogDebug($"Searching for assemblyName:{path}");

                            if (File.Exists(path))
                            {
                                logger.LogDebug($"==> Found the assembly for :  {path}");
                                return ctx.LoadFromAssemblyPath(path);
                            }
                            return null;
                        }).FirstOrDefault(assembly => assembly != null);
            };

            // Native libraries are probed the same way by appending ".dll" to the requested name.
            // IntPtr.Zero tells the runtime that this handler found nothing.
            alc.ResolvingUnmanagedDll += (ctx, unmanagedDllName) =>
            {
                logger.LogDebug($"==> Resolving unmangedDLL: {unmanagedDllName}");

                return assemblyFolders.Select(folder =>
                {
                    var libraryFilePath = Path.Combine(folder, unmanagedDllName + ".dll");
                    logger.LogDebug($"Searching for assemblyName:{libraryFilePath}");
                    if (File.Exists(libraryFilePath))
                    {
                        logger.LogDebug($"==> Found the library for :  {libraryFilePath}");
                        return NativeLibrary.Load(libraryFilePath);
                    }
                    return IntPtr.Zero;
                }).FirstOrDefault(handle => handle != IntPtr.Zero);
            };
        }

        /// <summary>
        /// Compares display names exactly and case-sensitively against every installed package,
        /// whether or not it produced an extension.
        /// </summary>
        internal bool ContainsPackage(string packageName) => installedExtensionPackages.GetInstalledPackages().Any(x => x.GetDisplayName() == packageName);

        /// <summary>
        /// Only built-in packages are rejected here. Other packages without an assembly or entry
        /// point are tolerated.
        /// </summary>
        private void ValidatePackageIfPresentInBuiltInList(IDisplayable package)
        {
            if (builtInPackageNames.Contains(package.GetDisplayName()))
            {
                throw new ExtensionLoadException(string.Format(CultureInfo.CurrentCulture, PackageLoaderResources.PackageLoader_PackageExtensionMissingFromDist, package.GetDisplayName()));
            }
        }
        /// <summary>
        /// Accepts a constructor only if each parameter's declared type is exactly one of the three
        /// types that Construct can supply. Derived or other types are rejected, while repeats of
        /// the same type are allowed.
        /// </summary>
        private bool ValidateConstructor(ConstructorInfo constructor)
        {
            var parameters = constructor.GetParameters();

            var validParameterTypes = new[] { typeof(ILoggerFactory), typeof(IContentPackageLoaderEnvironment), typeof(IDisplayable) };

            if (parameters.Any(parameter => !validParameterTypes.Contains(parameter.ParameterType)))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Matches each parameter of the recorded constructor to a value from the metadata's
        /// content loader environment. Without a recorded constructor it falls back to the type's
        /// parameterless constructor. Any failure, including a failed cast or an exception from the
        /// extension's own constructor, is wrapped in an ExtensionLoadException that names the
        /// type.
        /// </summary>
        public static TExtensionEntryPoint Construct(ExtensionMetadata extensionMetadata)
        {
            try
            {
                if (extensionMetadata.ExtensionConstructor is not null)
                {
                    var parameters = extensionMetadata.ExtensionConstructor.GetParameters();
                    var constructorArgs = new object[parameters.Length];
                    for (int i = 0; i < parameters.Length; i++)
                    {
                        var parameterType = parameters[i].ParameterType;
                        if (parameterType == typeof(ILoggerFactory))
                        {
                            constructorArgs[i] = extensionMetadata.GetContentLoader().LoggerFactory;
                        }
                        else if (parameterType == typeof(IContentPackageLoaderEnvironment))
                        {
                            constructorArgs[i] = extensionMetadata.GetContentLoader();
                        }
                        else if (parameterType == typeof(IDisplayable))
                        {
                            constructorArgs[i] = extensionMetadata.GetPackageExtensions();
                        }
                        else
                        {
                            // Constructors chosen by ValidateConstructor never reach this branch,
                            // so it only guards metadata whose constructor bypassed that filter.
                            throw new InvalidOperationException(PackageLoaderResources.PackageLoader_ConstructParameters);
                        }
                    }
                    return (TExtensionEntryPoint)extensionMetadata.ExtensionConstructor.Invoke(constructorArgs);
                }
                else
                {
                    return (TExtensionEntryPoint)Activator.CreateInstance(extensionMetadata.GetExtensionType());
                }
            }
            catch (Exception exception)
            {
                throw new ExtensionLoadException(string.Format(CultureInfo.CurrentCulture, PackageLoaderResources.PackageLoader_ConstructorNotFound, extensionMetadata.GetExtensionType().FullName), exception);
            }
        }

        /// <summary>
        /// Later calls do nothing. After this, the context field is null and no more assemblies can
        /// be loaded.
        /// </summary>
        internal void Unload()
        {
            if (!unloaded)
            {
                alc.Unload();
                alc = null;

                // An unloadable context is collected asynchronously, so collect-and-finalize
                // rounds repeat until the weak reference reports it gone. If something still
                // references a loaded type, the loop gives up after ten rounds and the context
                // stays in memory.
                for (int i = 0; alcWeakRef.IsAlive && (i < 10); i++)
                {
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                }

                unloaded = true;
            }
        }
    }
}
