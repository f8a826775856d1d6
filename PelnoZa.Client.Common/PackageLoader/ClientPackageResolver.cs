/*
 * Resolves, installs and loads a content package from a NuGet-based source, then builds an
 * instance of a requested interface from it. LoadAsync calls ResolveAsync, takes the first
 * extension metadata matching the interface and constructs it. It then records the directory of
 * that assembly in a static map keyed by package name, which GetPackageContentDirectory later
 * reads. ResolveAsync prepares a cache directory under the local app-data folder, can purge cached
 * packages, and passes a single package configuration to an extension set loader before installing
 * the result.
 */
using Microsoft.Extensions.Logging;
using NuGet.Configuration;
using NuGet.Frameworks;
using NuGet.Packaging;
using NuGet.Packaging.Core;
using NuGet.Protocol;
using NuGet.Protocol.Core.Types;
using NuGet.Resolver;
using NuGet.Versioning;
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Loader;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace PelnoZa.Client.Common.PackageLoader
{
	public class ClientPackageResolver
	{
		private static readonly ILogger _logger;
		/// <summary>
		/// Static map from package name to the directory holding its loaded assembly, filled by
		/// LoadAsync and replaceable through the property.
		/// </summary>
		private static Dictionary<string, string> _packageLibDirectories;

		static ClientPackageResolver()
		{
			_logger = SELBEVELExecutionContext.loggerFactory.CreateLogger(nameof(ClientPackageResolver));
			_packageLibDirectories = new Dictionary<string, string>();
			// These handlers return null and IntPtr.Zero, so they never supply an assembly or
			// native library themselves.
			AssemblyLoadContext.Default.Resolving += (context, assemblyName) => null;
			AssemblyLoadContext.Default.ResolvingUnmanagedDll += (assembly, libraryName) => IntPtr.Zero;
		}
		public static Dictionary<string, string> ClientPackageLibDirectories { get => _packageLibDirectories; set => _packageLibDirectories = value; }
		/// <summary>
		/// Throws KeyNotFoundException until LoadAsync has recorded the package; the result is the
		/// content subfolder beside the loaded assembly.
		/// </summary>
		public static string GetPackageContentDirectory(string packageName) => Path.GetFullPath(Path.Combine(ClientPackageLibDirectories[packageName], "content"));
		public static async Task<TInterface> LoadAsync<TInterface>(string packageName, string packageVersionRange,
			bool purgePackageCache, bool purgeSELBEVELClientPackages, bool useDefaultContext, string packageCacheFolderName,
			Action<string> updateStatus = null)
		{
			var installedExtensionPackages = await ResolveAsync(packageName, packageVersionRange, purgePackageCache, purgeSELBEVELClientPackages, useDefaultContext, packageCacheFolderName, updateStatus).ConfigureAwait(false);
			// If no installed extension matches TInterface, an ExtensionLoadException naming the
			// package is thrown.
			var result = installedExtensionPackages.LoadExtensionMetadatasFromPackages<TInterface>().FirstOrDefault() ??
				throw new ExtensionLoadException(string.Format(CultureInfo.CurrentCulture, PackageLoaderResources.PackageLoader_PackageExtensionMissingFromDist, packageName));
			var extension = LoadedExtensions<TInterface>.Construct(result);
			_logger.LogInformation($"Loaded {typeof(TInterface)} from {packageName} v{result.PackageVersionString}.");
			// Recorded only after construction succeeds, so a failed load leaves any earlier entry
			// unchanged.
			ClientPackageLibDirectories[packageName] = Path.GetDirectoryName(result.AssemblyPath);
			return extension;
		}
		public static async Task<InstalledExtensionPackages> ResolveAsync(string packageName, string packageVersionRange,
			bool purgePackageCache, bool purgeSELBEVELClientPackages, bool useDefaultContext, string packageCacheFolderName,
			Action<string> updateStatus = null)
		{
			_logger.LogInformation($"Resolving package {packageName} for interface {nameof(IContentPackageLoader)}, version range {packageVersionRange}.");
			_logger.LogDebug($"Nuget directory is {AppSettings.PelnoZaNugetPackageUrl}.");
			// Environment variables in the path are expanded, and Create does nothing if the
			// directory already exists.
			var localPackageCacheDirectoryInfo = new DirectoryInfo(Environment.ExpandEnvironmentVariables(Path.Combine(AppSettings.LocalAppDataDirectory, packageCacheFolderName)));
			localPackageCacheDirectoryInfo.Create();
			IContentPackageLoaderEnvironment environment = new ContentPackageLoaderEnvironment(localPackageCacheDirectoryInfo.FullName, SELBEVELExecutionContext.loggerFactory, useDefaultContext, Array.Empty<string>());
			IExtensionSetLoader extensionSetLoader = new ExtensionSetLoader(environment, "SELBEVEL Client", null);
			var localPackageCacheDirectory = environment.ExtensionsDirectory;
			// Only in dev/test mode is a Prod directory searched upward from the application
			// directory and passed as the second source; otherwise it is null.
			var extensionSourceDirectory = AppSettings.AppDevTestMode ? FileUtilities.FindDirectory(new DirectoryInfo(AppSettings.ApplicationDirectory), "Prod") : null;
			var sourceSettings = new SourceSettings(localPackageCacheDirectory, extensionSourceDirectory);
			// This purge removes only folders with the two loader prefixes; the full purge below
			// deletes every subfolder.
			if(purgeSELBEVELClientPackages && localPackageCacheDirectoryInfo.Exists)
			{
				foreach(var folder in localPackageCacheDirectoryInfo.GetDirectories("ContentPackageLoader_*").Union(localPackageCacheDirectoryInfo.GetDirectories("LibraryPackLoader_*")))
				{
					_logger.LogDebug("Purging directory: " + folder.FullName);
					folder.Delete(true);
				}
			}
			if(purgePackageCache && localPackageCacheDirectoryInfo.Exists)
			{
				foreach(var directory in localPackageCacheDirectoryInfo.GetDirectories())
				{
					_logger.LogDebug("Purging directory: " + directory.FullName);
					directory.Delete(true);
				}
			}
			var extensionConfigurations = new List<PackageExtensionConfiguration>() {
					new()
					{
						Package = packageName,
						Version = packageVersionRange,
						PreRelease = packageVersionRange.Contains('-')
					}
				};
			updateStatus?.Invoke($"Resolving package {packageName} for interface {nameof(IContentPackageLoader)}...");
			// Cancellation is never requested, and auto-update follows the app setting.
			var installablePackageSet = await extensionSetLoader.ResolveExtensionsAsync(sourceSettings, extensionConfigurations, AppSettings.AutoUpdateEnabled, CancellationToken.None).ConfigureAwait(false);
			updateStatus?.Invoke($"Loading package {packageName} for interface {nameof(IContentPackageLoader)}...");
			return await installablePackageSet.InstallAsync(CancellationToken.None, updateStatus).ConfigureAwait(false);
		}
	}
}
