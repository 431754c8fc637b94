using System.Windows;

namespace BelnoTo.WawiCutWrite
{
    /// <summary>
    /// Start: shows the loading window while MainWindow's constructor builds the tabs, then shows
    /// MainWindow as the application's main window.
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            var splash = new LoadingWindow();
            splash.Show();

            var main = new MainWindow();
            MainWindow = main;
            main.Show();
            splash.Close();
        }
    }
}
