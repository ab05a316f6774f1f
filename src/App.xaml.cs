using System.Windows;

namespace HipEye2
{
    /// <summary>
    /// Loads the settings and creates the main window, which is never shown: the program lives in
    /// the notification area until Exit.
    /// </summary>
    public partial class App : Application
    {
        private void App_Startup(object sender, StartupEventArgs e)
        {
            new MainWindow(SettingsData.Load(SettingsData.DefaultPath));
        }
    }
}
