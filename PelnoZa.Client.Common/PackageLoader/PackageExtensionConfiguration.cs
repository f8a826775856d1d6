/*
 * Holds a package name, a version string and a pre-release flag for one extension package. The
 * properties only store and return their backing fields, with no validation or defaults beyond the
 * type defaults.
 */
namespace PelnoZa.Client.Common.PackageLoader
{
    public class PackageExtensionConfiguration
    {
        private string package;
        private string version;
        private bool preRelease;

        public string Package
        {
            get
            {
                return package;
            }
            set
            {
                this.package = value;
            }
        }

        public string Version
        {
            get
            {
                return version;
            }
            set
            {
                version = value;
            }
        }

        /// <summary>
        /// Nothing sets this by default, so it is false unless assigned.
        /// </summary>
        public bool PreRelease
        {
            get
            {
                return preRelease;
            }
            set
            {
                preRelease = value;
            }
        }
    }
}
