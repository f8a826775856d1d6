/*
 * Startup helpers. Launch passes the program's arguments on to the base package, with the splash
 * closed only after Launch returns. Status updates go through the splash's dispatcher. On failure,
 * an error box is shown unless an argument is NOSPLASH=true, and the app then shuts down with exit
 * code 1.
 */
namespace Launcher
{
    using System;
    using System.Linq;
    using System.Windows;
    using SplashScreen = PelnoZa.Client.Packaging.SplashScreen;

    public sealed partial class LauncherApp
    {
        /// <summary>
        /// The argument that starts the client without the splash screen, and without a message box on failure.
        /// </summary>
        private static bool SuppressesSplashScreen(string argument) =>
            string.Equals(argument, "NOSPLASH=true", StringComparison.OrdinalIgnoreCase);

        private static void UpdateSplashStatus(SplashScreen splash, string status)
        {
            // The splash is updated on its own dispatcher's thread; a null splash is skipped.
            splash?.Dispatcher.Invoke(() => splash.LoadingStatus = status);
        }

        private void LaunchBasePackage(StartupEventArgs e)
        {
            basePackage.Launch(e.Args);
        }

        private void LaunchBasePackageWithSplash(SplashScreen splash, StartupEventArgs e)
        {
            LaunchBasePackage(e);
            // This is reached only if Launch returns normally; an exception leaves the splash open
            // here.
            splash.Close();
        }

        private void HandleStartupFailure(StartupEventArgs e)
        {
            if (!e.Args.Any(SuppressesSplashScreen))
            {
                MessageBox.Show(ResourceStrings.Get(-928194985), AppDomain.CurrentDomain.FriendlyName, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            // Exit code 1 marks a failed start, with or without the message box.
            Shutdown(1);
        }
    }
}
