// Stand-in for WindowsDisplayAPI, which no registry here serves (see README.md, "Replacements in stubs/").
// A display device is not rebuilt: this plain stand-in reports no active display paths.
namespace WindowsDisplayAPI.DisplayConfig
{
    public class PathInfo
    {
        public PathSourceInfo SourceInfo { get; set; }
        public PathTargetInfo[] TargetsInfo { get; set; }

        public static PathInfo[] GetActivePaths() => new PathInfo[0];
    }

    public class PathSourceInfo
    {
        public string SourceName { get; set; }
    }

    public class PathTargetInfo
    {
        public PathDisplayTarget DisplayTarget { get; set; }
    }

    public class PathDisplayTarget
    {
        public string FriendlyName { get; set; }
        public string DevicePath { get; set; }
    }
}
