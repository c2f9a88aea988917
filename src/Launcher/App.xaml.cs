using System;
using System.IO;
using System.Windows;

namespace Launcher
{
    public partial class App : Application
    {
        private void App_Startup(object sender, StartupEventArgs e)
        {
            // Plik konfiguracji obok exe oznacza zainstalowaną kopię; bez niego startuje instalacja
            var installed = File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ObrorioConfig.ConfigFileName));
            Window window = installed ? (Window)new MainWindow() : new InstallWindow();
            window.Show();
        }
    }
}
