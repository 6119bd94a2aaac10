using System.Windows;
using EvmeRen.Models;
using EvmeRen.Views;

namespace EvmeRen
{
    public partial class App : Application
    {
        public CoreModel Core { get; } = new CoreModel();

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // Settings are loaded before the first page reads the saved mail address.
            Core.LoadSettings();
            MainWindow = new MainWindow();
            MainWindow.Show();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            Core.Dispose();
            base.OnExit(e);
        }
    }
}
