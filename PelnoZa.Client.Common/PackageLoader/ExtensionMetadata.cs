/*
 * Describes an extension class found in a package: the assembly it came from, its constructor, its
 * type, and the package and environment that loaded it. ExtensionLoadException carries failures to
 * load or construct such a class.
 */
using System;
using System.Reflection;

namespace PelnoZa.Client.Common.PackageLoader
{
    /// <summary>
    /// A class found in a package that implements the requested entry point, and how to construct it.
    /// </summary>
    public sealed class ExtensionMetadata
    {
        private readonly Type extensionType;
        private readonly IDisplayable package;
        private readonly IContentPackageLoaderEnvironment environment;

        internal ExtensionMetadata(string description, string assemblyPath, string typeNamespace, string typeName,
            Type extensionType, ConstructorInfo extensionConstructor, IDisplayable package, IContentPackageLoaderEnvironment environment)
        {
            AssemblyPath = assemblyPath;
            ExtensionConstructor = extensionConstructor;
            this.extensionType = extensionType;
            this.package = package;
            this.environment = environment;
        }

        public string AssemblyPath { get; }

        public ConstructorInfo ExtensionConstructor { get; }

        /// <summary>
        /// Only a ResolvedPackage has a version; any other IDisplayable gives null here.
        /// </summary>
        public string PackageVersionString => (package as ResolvedPackage)?.Version;

        public IContentPackageLoaderEnvironment GetContentLoader() => environment;

        public IDisplayable GetPackageExtensions() => package;

        public Type GetExtensionType() => extensionType;
    }

    /// <summary>
    /// Keeps the inner exception when the failure came from another error.
    /// </summary>
    public class ExtensionLoadException : Exception
    {
        public ExtensionLoadException(string message) : base(message)
        {
        }

        public ExtensionLoadException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
