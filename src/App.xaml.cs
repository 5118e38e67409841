/*
 * Loads the config, shows the main window, then checks for an update and, when one is available,
 * shows the update dialog owned by that window. The window appears before the check, so a slow
 * check never holds it back.
 */
using System.Windows;
using CalreRia.Services;

namespace CalreRia
{
    public partial class App : Application
    {
        private async void Application_Startup(object sender, StartupEventArgs e)
        {
            LauncherConfig config = LauncherConfig.Load();
            var main = new MainWindow(config);
            main.Show();

            var service = new UpdateService(config);
            UpdateInfo info;
            try
            {
                info = await service.CheckAsync();
            }
            catch
            {
                // A failed update check leaves the launcher running.
                return;
            }

            // Reached only when the check returned, since any exception ends the handler above.
            if (info.Available)
                new UpdateWindow(service, info, config.update.currentVersion) { Owner = main }.ShowDialog();
        }
    }
}
