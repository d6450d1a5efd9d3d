using System.Windows;
using CalroTra.Services;

namespace CalroTra
{
    public partial class App : Application
    {
        /// <summary>
        /// There is no StartupUri: the player window needs the parsed flags, so it is made here.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            var args = CommandLineArgs.Parse(e.Args);
            // Reported once, so the parent can see how it started this process.
            JsonProtocol.SendDebug("args", string.Join(" ", e.Args));
            new MainWindow(args).Show();
        }
    }
}
