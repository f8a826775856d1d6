/*
 * Holds a package name, version range and class name as strings.
 */
namespace PelnoZa.Client.Common.PackageLoader
{
    public class ContentDescriptor
    {
        public string packageName { get; set; }
        public string packageVersionRange { get; set; }
        public string className { get; set; }
    }
}
