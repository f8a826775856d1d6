/*
 * Tests of ClientPackageResolver.LoadAsync against the local feed that TestEnvironment sets as the
 * package source, and of MyPackagePathResolver.MyGetInstalledPath. xUnit runs the constructor for
 * each test, so every test starts with a new data folder and an empty package cache. The tests
 * check which assembly load context a package lands in and that the loaded objects work. They also
 * check how the two purge flags clear the cache folder, that a package no source holds fails, and
 * that the path lookup waits for a manifest that cannot be read yet.
 */
using System.Runtime.Loader;
using NuGet.Common;
using NuGet.Packaging;
using NuGet.Packaging.Core;
using NuGet.Versioning;
using PelnoZa.Client.Common.PackageInterfaces;
using PelnoZa.Client.Common.PackageLoader;
using PelnoZa.Client.VersionManagement.Contracts;

namespace PelnoZa.Client.Common.Tests;

/// <summary>
/// Loads the stub packages from the local feed, as the launcher and the installer do.
/// </summary>
public class ClientPackageResolverTests
{
    /// <summary>
    /// Ids of the two stub packages that the local feed serves.
    /// </summary>
    private const string VersionManagerPackage = "PelnoZa.Client.VersionManager";
    private const string BasePackage = "PelnoZa.Client.Base";

    public ClientPackageResolverTests()
    {
        TestEnvironment.NewDataFolder();
        TestEnvironment.LoadConfiguration();
    }

    [Fact]
    public async Task LoadAsync_VersionManagerInItsOwnContext_DecidesFromItsInput()
    {
        var statuses = new List<string>();

        // The version is given in NuGet range notation, "[1.0.0,)" meaning 1.0.0 or higher. All
        // three flags are false here, unlike the base-package test, and the package is expected in
        // a load context of its own.
        var versionManager = await ClientPackageResolver.LoadAsync<IVersionManagerPackage>(
            VersionManagerPackage, "[1.0.0,)", false, false, false, "VersionManagerPackages", statuses.Add);

        // An object from another AssemblyLoadContext is used here only through the shared
        // interface IVersionManagerPackage.
        Assert.NotSame(AssemblyLoadContext.Default, AssemblyLoadContext.GetLoadContext(versionManager.GetType().Assembly));
        Assert.Contains(statuses, status => status.Contains(VersionManagerPackage));
        // 999.0 is far above the running entry assembly's version, so the package answers false
        // and reports why through the status callback.
        Assert.False(await versionManager.CheckForClientUpdateAsync(["MinimumClientVersion=999.0"], statuses.Add));
        Assert.Contains("older than the required 999.0", statuses.Last());
    }

    [Fact]
    public async Task LoadAsync_BasePackageInTheDefaultContext_Installs()
    {
        // "ClientPackages" names the cache folder under the local app data folder, as the cache
        // path in the next test shows.
        var basePackage = await ClientPackageResolver.LoadAsync<IBasePackage>(BasePackage, "1.0.0", true, true, true, "ClientPackages");

        Assert.Same(AssemblyLoadContext.Default, AssemblyLoadContext.GetLoadContext(basePackage.GetType().Assembly));
        Assert.Equal(ExitCode.Success, basePackage.DoInstall());
        // The stub package writes the InstallationId followed by its version into
        // installation.txt, so the file starts with the id.
        Assert.StartsWith(AppSettings.InstallationId.ToString(), File.ReadAllText(Path.Combine(AppSettings.LocalAppDataDirectory, "installation.txt")));
        // The package's content files are unpacked into the directory that
        // GetPackageContentDirectory gives.
        Assert.True(File.Exists(Path.Combine(ClientPackageResolver.GetPackageContentDirectory(BasePackage), "README.txt")));
    }

    [Fact]
    public async Task LoadAsync_ReadsTheCache_AndThePurgeFlagsEmptyItAsTheySay()
    {
        // The first load fills the cache; both purge flags are false here.
        await ClientPackageResolver.LoadAsync<IBasePackage>(BasePackage, "1.0.0", false, false, true, "ClientPackages");
        var cache = Path.Combine(AppSettings.LocalAppDataDirectory, "ClientPackages");
        // A leftover loader folder, named with the ContentPackageLoader_ prefix, that the second
        // flag is expected to remove.
        var loaderFolder = Directory.CreateDirectory(Path.Combine(cache, "ContentPackageLoader_old"));
        // Installed packages sit in folders named id.version.
        var installedFolder = Path.Combine(cache, "PelnoZa.Client.Base.1.0.0");

        // Only the loader folders go; the installed package is read from the cache.
        await ClientPackageResolver.LoadAsync<IBasePackage>(BasePackage, "1.0.0", false, true, true, "ClientPackages");
        Assert.False(Directory.Exists(loaderFolder.FullName));
        Assert.True(Directory.Exists(installedFolder));

        // A file added to the installed folder shows whether that folder is rebuilt.
        var marker = Path.Combine(installedFolder, "marker");
        File.WriteAllText(marker, "");
        // With the first flag set, the installed package is removed and installed again: the
        // marker goes and the content directory comes back.
        await ClientPackageResolver.LoadAsync<IBasePackage>(BasePackage, "1.0.0", true, false, true, "ClientPackages");
        Assert.False(File.Exists(marker));
        Assert.True(Directory.Exists(ClientPackageResolver.GetPackageContentDirectory(BasePackage)));
    }

    [Fact]
    public async Task LoadAsync_PackageThatNoSourceHolds_Fails()
    {
        // A package that no source holds surfaces as an InvalidOperationException from the install
        // step, not as a null result.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            ClientPackageResolver.LoadAsync<IBasePackage>("PelnoZa.Client.Missing", "1.0.0", false, false, true, "ClientPackages"));

        Assert.Equal("Cannot install an unresolved package set.", error.Message);
    }

    [Fact]
    public async Task MyGetInstalledPath_FindsTheManifestNamedAfterTheId_WaitingOutAManifestThatIsBrieflyUnreadable()
    {
        var root = TestEnvironment.NewDataFolder();
        // The resolver looks under the given root, in the id.version/id.nuspec layout that
        // Manifest builds.
        var resolver = new MyPackagePathResolver(root, NullLogger.Instance);
        string Manifest(string id) =>
            Path.Combine(Directory.CreateDirectory(Path.Combine(root, id + ".1.0.0")).FullName, id + ".nuspec");
        string Nuspec(string id) => $"<package><metadata><id>{id}</id><version>1.0.0</version></metadata></package>";

        // Plain case: the manifest is readable at once.
        File.WriteAllText(Manifest("Installed"), Nuspec("Installed"));
        Assert.Equal(Path.GetDirectoryName(Manifest("Installed")),
            resolver.MyGetInstalledPath(new PackageIdentity("Installed", NuGetVersion.Parse("1.0.0")), CancellationToken.None));

        // The manifest can't be read until its file turns up a second later; the lookup tries again after a wait.
        var target = Path.Combine(root, "Locked.xml");
        // A symbolic link to a target not yet written makes the manifest path exist but fail to
        // open.
        File.CreateSymbolicLink(Manifest("Locked"), target);
        var unlock = Task.Delay(1000).ContinueWith(_ => File.WriteAllText(target, Nuspec("Locked")));
        Assert.Equal(Path.GetDirectoryName(Manifest("Locked")),
            resolver.MyGetInstalledPath(new PackageIdentity("Locked", NuGetVersion.Parse("1.0.0")), CancellationToken.None));
        // Awaiting the write task brings out any exception it threw.
        await unlock;
    }
}
