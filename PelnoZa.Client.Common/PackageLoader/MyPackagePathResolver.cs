using Microsoft.Extensions.DependencyModel;
using NuGet.Common;
using NuGet.Frameworks;
using NuGet.Packaging;
using NuGet.Packaging.Core;
using NuGet.Versioning;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace NuGet.Packaging
{
    /// <summary>
    /// Consistently extract the installed path of a package by id and version.
    /// </summary>
    public static class MyPackagePathHelper
    {
        /// <summary>
        /// Like the original PackagePathHelper.EnumerateFiles, RIP EnumerateFile deprecation
        /// </summary>
        /// <param name="root">Base path for enumeration.</param>
        /// <param name="relativePath">Relative path for enumeration.</param>
        /// <param name="search">Search pattern for files.</param>
        /// <param name="recursive">Enumerate subdirectories.</param>
        /// <returns>Enumeration of files that match the search pattern in the root/relative path.</returns>
        internal static IEnumerable<string> EnumerateFilesInPath(
          string root,
          string relativePath,
          string search,
          bool recursive)
        {
            // A null or empty search pattern means all files, "*.*".
            string path = PathUtility.EnsureTrailingSlash(Path.Combine(root, relativePath));
            if (string.IsNullOrEmpty(search))
                search = "*.*";
            try
            {
                // A missing folder, denied access or a folder that vanished gives an empty
                // sequence instead of an exception.
                if (!Directory.Exists(path))
                    return Enumerable.Empty<string>();
                return Directory.EnumerateFiles(path, search, recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
            }
            catch (UnauthorizedAccessException)
            {
                return Enumerable.Empty<string>();
            }
            catch (DirectoryNotFoundException)
            {
                return Enumerable.Empty<string>();
            }
        }

        /// <summary>
        /// Same rules as EnumerateFilesInPath: missing folder or access errors give an empty
        /// sequence.
        /// </summary>
        internal static IEnumerable<string> EnumerateSubdirectories(
          string root,
          string relativePath)
        {
            try
            {
                string path = PathUtility.EnsureTrailingSlash(Path.Combine(root, relativePath));
                return !Directory.Exists(path) ? Enumerable.Empty<string>() : Directory.EnumerateDirectories(path);
            }
            catch (UnauthorizedAccessException)
            {
            }
            catch (DirectoryNotFoundException)
            {
            }
            return Enumerable.Empty<string>();
        }

        private static IEnumerable<string> CreatePathLookupIterator(string root, string search)
        {
            return EnumerateFilesInPath(root, string.Empty, search, false);
        }

        private static bool IsPackageFileForIdentity(PackageIdentity packageIdentity, string path)
        {
            string id = packageIdentity.Id;
            string fileName = Path.GetFileNameWithoutExtension(path);
            if (fileName.Length > id.Length)
            {
                NuGetVersion result;
                if (NuGetVersion.TryParse(fileName.Substring(id.Length + 1), out result))
                    return result.Equals((SemanticVersion)packageIdentity.Version);
            }
            return false;
        }

        /// <summary>
        /// Searches nupsec (xml) file within a nuget package, builds a list of potential paths where a package id+version can be found
        /// </summary>
        /// <param name="packageIdentity">The package identifier.</param>
        /// <param name="packagePathResolver">The package path resolver.</param>
        /// <param name="logger">External logger provided to this operation, currently used for warnings</param>
        /// <param name="cancellationToken"></param>
        /// <returns>Returns a <see cref="IEnumerable{T}" />.</returns>
        public static IEnumerable<string> GetPackageLookupPathsByNuspec(PackageIdentity packageIdentity,
          MyPackagePathResolver packagePathResolver,
          ILogger logger,
          CancellationToken cancellationToken)
        {

            string nuspecPath;
            IEnumerable<string> nuspecs;
            // Null arguments throw before any file is touched.
            if (packageIdentity == null)
                throw new ArgumentNullException(nameof(packageIdentity));
            if (packageIdentity.Version == null)
                throw new ArgumentException(string.Format(CultureInfo.CurrentCulture, "{0}: {1}", "LocalPackageSearchPath", "Value cannot be null or empty."), "packageIdentity");
            if (packagePathResolver == null)
                throw new ArgumentNullException(nameof(packagePathResolver));
            string root = packagePathResolver.Root;
            // Package folder name plus manifest name, e.g. with side-by-side paths
            // "Foo.1.2.0/Foo.nuspec", looked up under the resolver root.
            nuspecPath = Path.Combine(packagePathResolver.GetPackageDirectoryName(packageIdentity), packagePathResolver.GetManifestFileName(packageIdentity));
            nuspecs = CreatePathLookupIterator(root, nuspecPath);
            if (packageIdentity.Version == null)
                return nuspecs;
            List<string> list = new List<string>();
            // Each candidate's folder is opened and kept only if its nuspec id matches
            // case-insensitively and its version equals the requested one.
            foreach (string nuspec in nuspecs)
            {
                int maxTries = 10;
                // Ends after one successful read, on cancellation (dropping this candidate), or by
                // rethrowing after the 10th IOException. Other exceptions propagate at once.
                for (int thisTry = 1; !cancellationToken.IsCancellationRequested; thisTry++)
                {
                    try
                    {
                        using (var reader = new PackageFolderReader(Path.GetDirectoryName(nuspec)))
                        {
                            string id = reader.NuspecReader.GetId();
                            NuGetVersion version = reader.NuspecReader.GetVersion();

                            if (string.Equals(id, packageIdentity.Id, StringComparison.OrdinalIgnoreCase) && (version == packageIdentity.Version))
                            {
                                list.Add(nuspec);
                            }

                            // Stops after the first successful read whether or not it matched;
                            // only IO failures are retried.
                            break;
                        }
                    }
                    catch (IOException e)
                    {
                        if (thisTry >= maxTries)
                        {
                            throw;
                        }

                        // With 10 tries and 0.5 s between them, one file can hold the call up to
                        // 4.5 s.
                        logger.LogWarning($"Error <{nameof(IOException)}>: {nameof(PackageFolderReader)} failed to read " +
                                          $"file {nuspec}; try {thisTry} of {maxTries}, may because Anti-Malware software is " +
                                          $"blocking file access: {e}");

                        // Wait before the next try, so that whatever holds the file can let it go; cancellation ends the wait
                        cancellationToken.WaitHandle.WaitOne(TimeSpan.FromSeconds(0.5));
                    }
                }
            }
            return list;
        }
    }

    /// <summary>
    /// My PackagePathResolver implements API to get installed package path
    /// By using the nuspec file search implementation too, just adding a logger for recording warning
    /// Otherwise see parent class documentation
    /// </summary>
    public class MyPackagePathResolver : PackagePathResolver
    {
        /// <summary>
        /// Passed to the nuspec search, which logs a warning for each retried IO failure.
        /// </summary>
        private readonly ILogger _logger;

        /// <summary>
        /// Initializes a new instance of the <see cref="PackagePathResolver" /> class.
        /// </summary>
        /// <param name="rootDirectory">The root directory.</param>
        /// <param name="logger">Logger implementation for reporting warnings during path resolution.</param>
        /// <param name="useSideBySidePaths">if set to <c>true</c> [use side by side paths].</param>
        public MyPackagePathResolver(string rootDirectory,
          ILogger logger,
          bool useSideBySidePaths = true)
          : base(rootDirectory, useSideBySidePaths)
        {
            _logger = logger;
        }

        /// <summary>
        /// The root
        /// </summary>
        protected internal new string Root => base.Root;

        /// <summary>
        /// Here we are also checking to see of the nupsec file exists (for nuget packages)
        /// </summary>
        /// <param name="packageIdentity">The package identifier.</param>
        /// <param name="cancellationToken"></param>
        /// <returns>Returns a <see cref="string" />.</returns>
        public string MyGetInstalledPath(PackageIdentity packageIdentity, CancellationToken cancellationToken)
        {
            // The base lookup is tried first; the nuspec search runs only when it gives null or
            // empty.
            string installedPath = GetInstalledPath(packageIdentity);
            if (string.IsNullOrEmpty(installedPath))
            {
                foreach (string packageLookPath in MyPackagePathHelper.GetPackageLookupPathsByNuspec(packageIdentity,
                  this,
                  _logger,
                  cancellationToken))
                {
                    // The first candidate ending in .nuspec that still exists wins and its folder
                    // becomes the install path; with none, the base result comes back unchanged.
                    if (packageLookPath.EndsWith(PackagingCoreConstants.NuspecExtension, StringComparison.OrdinalIgnoreCase) && File.Exists(packageLookPath))
                    {
                        installedPath = Path.GetDirectoryName(packageLookPath);
                        break;
                    }
                }
            }
            return installedPath;
        }
    }
}
