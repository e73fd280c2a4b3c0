using System.Windows;
using JalneLor.Windows;

namespace JalneLor
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            DispatcherUnhandledException += (sender, args) =>
            {
                Errors.Log(null, args.Exception, true);
                args.Handled = true;
            };
            TaskScheduler.UnobservedTaskException += (sender, args) =>
            {
                Errors.Log(null, args.Exception);
                args.SetObserved();
            };
            try
            {
                // a move chosen in the settings is carried out before anything opens the database
                DatabaseLocationManager.ApplyPendingMove();
            }
            catch (Exception ex)
            {
                Errors.Log("Přesun databáze se nezdařil.", ex, true);
            }
            base.OnStartup(e);
        }
    }
}
