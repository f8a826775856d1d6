using System;
using System.Threading.Tasks;

namespace PelnoZa.Client.Common.PackageInterfaces
{
    /// <summary>
    /// The client base package: installs and uninstalls the client, and runs it once the launcher has loaded it.
    /// </summary>
    public interface IBasePackage
    {
        /// <summary>
        /// Success (0) is the only value that means the step worked.
        /// </summary>
        ExitCode DoInstall();

        ExitCode DoUninstall();

        /// <summary>
        /// Starts the client with the program's arguments.
        /// </summary>
        void Launch(string[] args);

        /// <summary>
        /// Called when the program exits.
        /// </summary>
        Task OnExit(EventArgs e);
    }

    /// <summary>
    /// The installer utility's exit code.
    /// </summary>
    public enum ExitCode
    {
        /// <summary>
        /// The numeric values are what the installer utility exits with, so keep them fixed. Zero
        /// means success.
        /// </summary>
        Success = 0,
        Unknown = 1,
        FileError = 2,
        ConfigurationError = 3,
    }
}
