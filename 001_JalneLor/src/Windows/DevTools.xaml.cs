using System.Windows;
using System.Windows.Threading;
using JalneLor.Device;

namespace JalneLor.Windows
{
    // F7 (developer key): what the device monitor logs while it searches for the board.
    public partial class DevTools : Window
    {
        private readonly DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };

        public DevTools()
        {
            InitializeComponent();
            timer.Tick += (sender, e) => ShowLog();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            ShowLog();
            timer.Start();
        }

        private void Window_Closed(object sender, EventArgs e) => timer.Stop();

        private void ShowLog()
        {
            while (BTMonitor.logBag.TryDequeue(out string line))
            {
                txtLog.AppendText(line);
                txtLog.ScrollToEnd();
            }
        }
    }
}
