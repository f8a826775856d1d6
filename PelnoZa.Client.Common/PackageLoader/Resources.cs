/*
 * Fixed message text for the package loader. Resources holds NuGet error fragments, which are
 * meant to be followed by a value. PackageLoaderResources holds complete messages, and most of
 * them carry {0} or {1} placeholders for string.Format.
 */
namespace PelnoZa.Client.Common.PackageLoader
{
    internal static class Resources
    {
        internal const string NugetError_CouldNotGetPackage = "Could not get the package";
        /// <summary>
        /// The text ends in ": " so that the exception message appended after it reads as one
        /// sentence.
        /// </summary>
        internal const string NugetError_NugetExceptionOccurred = "NuGet raised an exception: ";
        internal const string NugetError_ProblemResolvingPackageIdentityById = "Problem resolving the package identity by id";
        /// <summary>
        /// The trailing space separates this text from the source name that follows it.
        /// </summary>
        internal const string NugetError_SourceProvider = "source ";
        internal const string NugetResolver_IncludingPreleaseVersionsInResolution = "Including pre-release versions in resolution";
        internal const string NugetResolver_SelectedPreviewPackage = "selected the preview package ";
    }

    internal static class PackageLoaderResources
    {
        /// <summary>
        /// {0} is the package id placeholder; the text is unformatted until a caller fills it.
        /// </summary>
        internal const string PackageResolverException_CouldNotFindPackage = "Could not find the package {0} in any source.";
        internal const string PackageResolverException_CouldNotFindPackageForExtensionProviderPackage = "Could not find the extension provider package {0} in any source.";
        /// <summary>
        /// Takes two placeholders: {0} for the package and {1} for the type.
        /// </summary>
        internal const string PackageLoader_MissingDefaultConstructor = "The package {0} has no constructor for {1} that the loader can call.";
        internal const string PackageLoader_PackageExtensionMissingFromDist = "The package {0} does not contain its extension assembly.";
        internal const string PackageLoader_ConstructParameters = "The extension's constructor takes a parameter that the loader cannot supply.";
        internal const string PackageLoader_ConstructorNotFound = "Could not construct the extension {0}.";

        /// <summary>
        /// Returns the format string with {0} still in it, not a message that has been filled in.
        /// </summary>
        internal static string PackageNotInstalledCorrectly() => "The package {0} was not installed correctly.";

        /// <summary>
        /// Takes no placeholder, so it can be used as it stands.
        /// </summary>
        internal static string ExtensionsDirectoryNotFullyQualified() => "The extensions directory must be a fully qualified path.";
    }
}
