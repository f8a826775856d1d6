/*
 * Startup path for the WPF client. An optional splash screen is shown first. Configuration and
 * logging are then set up, and a version-manager package is loaded and asked whether the client
 * may start. If it may, the base package is loaded and launched on a UI dispatcher; otherwise the
 * application shuts down. Exceptions are logged when the logger already exists and passed to a
 * failure handler. The base package is kept in a field so OnExit can run its cleanup.
 */
namespace Launcher
{
    using System;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Windows;
    using Microsoft.Extensions.Logging;
    using PelnoZa.Client.Common;
    using PelnoZa.Client.Common.PackageInterfaces;
    using PackageLoader = PelnoZa.Client.Common.PackageLoader;
    using PelnoZa.Client.VersionManagement.Contracts;
    using SplashScreen = PelnoZa.Client.Packaging.SplashScreen;

    /// <summary>
    /// Starts the client: checks for updates, then loads and launches the main package.
    /// </summary>
    public sealed partial class LauncherApp : Application
    {
        /// <summary>
        /// Assigned only after configuration and the execution context are set up, so it is still
        /// null if startup fails before that point; hence the null-conditional call in the catch
        /// block.
        /// </summary>
        private static ILogger logger;

        /// <summary>
        /// Stays null unless the update check allows starting and the load succeeds, which is why
        /// OnExit checks it.
        /// </summary>
        private IBasePackage basePackage;

        [STAThread]
        protected override async void OnStartup(StartupEventArgs e)
        {
            try
            {
                SplashScreen splash = null;
                // Any argument matching SuppressesSplashScreen leaves splash null, and every later
                // use of splash tolerates null.
                if (!e.Args.Any(SuppressesSplashScreen))
                {
                    splash = new SplashScreen { LoadingStatus = ResourceStrings.Get(-928194666) };
                    splash.Show();
                }

                AppSettings.LoadConfiguration(e.Args, true, true, null);
                // Runs after LoadConfiguration because the log file name is read from the loaded
                // settings.
                SELBEVELExecutionContext.Create(false, AppSettings.LogFileName);
                logger = SELBEVELExecutionContext.loggerFactory.CreateLogger(ResourceStrings.Get(-928194630));
                splash?.ConfigureSplashScreen(SELBEVELExecutionContext.loggerFactory);

                IVersionManagerPackage versionManager = await PackageLoader.ClientPackageResolver.LoadAsync<IVersionManagerPackage>(
                    ResourceStrings.Get(-928194652),
                    AppSettings.Configuration[ResourceStrings.Get(-928194738)],
                    false,
                    false,
                    false,
                    ResourceStrings.Get(-928194801),
                    status => UpdateSplashStatus(splash, status));

                // ConfigureAwait(false) lets the rest of this method resume off the UI thread, so
                // later UI work is marshalled through Dispatcher.Invoke.
                bool canStart = await versionManager
                    .CheckForClientUpdateAsync(e.Args, status => UpdateSplashStatus(splash, status))
                    .ConfigureAwait(false);

                if (canStart)
                {
                    basePackage = await PackageLoader.ClientPackageResolver.LoadAsync<IBasePackage>(
                        ResourceStrings.Get(-928194769),
                        AppSettings.Configuration[ResourceStrings.Get(-928194870)],
                        false,
                        false,
                        true,
                        ResourceStrings.Get(-928194916),
                        status => UpdateSplashStatus(splash, status));

                    // Without a splash the launch runs on the application's dispatcher; with one
                    // it runs on the splash window's own dispatcher.
                    if (splash == null)
                    {
                        Current.Dispatcher.Invoke(() => LaunchBasePackage(e));
                    }
                    else
                    {
                        splash.Dispatcher.Invoke(() => LaunchBasePackageWithSplash(splash, e));
                    }
                }
                else
                {
                    logger.LogDebug(ResourceStrings.Get(-928194893));
                    Current.Dispatcher.Invoke(Current.Shutdown);
                }
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, ResourceStrings.Get(-928194985));
                Current.Dispatcher.Invoke(() => HandleStartupFailure(e));
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            if (basePackage != null)
            {
                // Wait for the package's cleanup before the process ends; off the UI thread, whose dispatcher is stopping.
                Task.Run(() => basePackage.OnExit(e)).GetAwaiter().GetResult();
            }
        }
    }
}
