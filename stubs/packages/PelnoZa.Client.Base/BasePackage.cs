// Stand-in for the client base package that the real package feed serves (see README.md, "Replacements in stubs/").
// It keeps its records in the application's data folder: the installation on DoInstall, the running session on Launch.
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using PelnoZa.Client.Common;
using PelnoZa.Client.Common.PackageInterfaces;

namespace PelnoZa.Client.Base
{
    public sealed class BasePackage : IBasePackage
    {
        private readonly ILogger logger;

        public BasePackage(ILoggerFactory loggerFactory)
        {
            logger = loggerFactory.CreateLogger(nameof(BasePackage));
        }

        private static string InstallationPath => Path.Combine(AppSettings.LocalAppDataDirectory, "installation.txt");

        private static string SessionPath => Path.Combine(AppSettings.LocalAppDataDirectory, "session.txt");

        public ExitCode DoInstall()
        {
            return Run("install", () =>
            {
                Directory.CreateDirectory(AppSettings.LocalAppDataDirectory);
                File.WriteAllText(InstallationPath, $"{AppSettings.InstallationId} {typeof(BasePackage).Assembly.GetName().Version}");
            });
        }

        public ExitCode DoUninstall()
        {
            return Run("uninstall", () =>
            {
                File.Delete(InstallationPath);
                File.Delete(SessionPath);
            });
        }

        public void Launch(string[] args)
        {
            File.WriteAllText(SessionPath, string.Join(" ", args));
            logger.LogInformation("Client launched with [{Args}].", string.Join(" ", args));
        }

        public Task OnExit(EventArgs e)
        {
            File.Delete(SessionPath);
            logger.LogInformation("Client exited.");
            return Task.CompletedTask;
        }

        private ExitCode Run(string operation, Action action)
        {
            try
            {
                action();
                logger.LogInformation("Client {Operation} done in {Folder}.", operation, AppSettings.LocalAppDataDirectory);
                return ExitCode.Success;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                logger.LogError(e, "Client {Operation} failed.", operation);
                return ExitCode.FileError;
            }
        }
    }
}
