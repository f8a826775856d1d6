using System.Collections.Generic;

/// <summary>
/// An installed package as the loader shows and loads it.
/// </summary>
public interface IDisplayable
{
    /// <summary>
    /// In ResolvedPackage the display name is the id, and the built-in and force-load checks
    /// compare display names.
    /// </summary>
    string Id { get; }

    // The package's primary file, relative to its root folder; null where it has none.
    string? Path { get; }

    string GetDisplayName();
    string GetDescription();
    string GetPackageRootFolder();
    string GetInstallPath();
    IEnumerable<string> GetAssetPaths();
}

internal sealed partial class ResolvedPackage
{
    public string Id => _id;
    public string? Path => _primaryFile;
    public string Version => _version;

    // Asked for by name, not pulled in as a dependency.
    public bool IsBuiltIn => _type == "local";

    public string GetDisplayName() => _id;
    /// <summary>
    /// Id and version joined by a space, e.g. id "Foo" and version "1.2.0" give "Foo 1.2.0".
    /// </summary>
    public string GetDescription() => $"{_id} {_version}";
    /// <summary>
    /// The root folder and the install path are the same folder here.
    /// </summary>
    public string GetPackageRootFolder() => _installPath;
    public string GetInstallPath() => _installPath;
    public IEnumerable<string> GetAssetPaths() => _files;
}
