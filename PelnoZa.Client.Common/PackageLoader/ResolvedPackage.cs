/*
 * Describes one resolved package: its id, version, install folder, files, optional primary file,
 * type and dependency names.
 */
using System.Collections.Generic;
using System.Linq;

internal sealed partial class ResolvedPackage : IDisplayable
{
    private readonly string _installPath;
    private readonly string _id;
    private readonly string _version;
    private readonly IReadOnlyList<string> _files;
    private readonly string? _primaryFile;
    private readonly string _type;
    private readonly IEnumerable<string> _dependencies;

    public ResolvedPackage(string id, string version, string installPath, string? primaryFile, IEnumerable<string> files, string type, IEnumerable<string>? dependencies = null)
    {
        _id = id;
        _version = version;
        _installPath = installPath;
        // The files are copied into a new list, so later changes to the source sequence do not
        // affect this package.
        _files = files.ToList();
        _primaryFile = primaryFile;
        _type = type;
        // A missing dependency list becomes an empty sequence, so _dependencies is never null.
        _dependencies = dependencies ?? Enumerable.Empty<string>();
    }
}
