using System;
using System.ComponentModel;
using System.Windows;

namespace JalneLor.Windows
{
    /// <summary>
    /// Okno kontroly zařízení (tlačítko Test v nastavení): hostí DeviceTestPanel.
    /// </summary>
    public partial class DeviceTestWindow : Window
    {
        public DeviceTestWindow()
        {
            InitializeComponent();
            panel.ShowSetupPage();
        }

        private void panel_CloseRequested(object sender, EventArgs e)
        {
            Close();
        }

        // Shutdown zastaví běžící test a vrátí přístroj do běžného režimu (BiaFastComplete = false).
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            panel.Shutdown();
        }
    }
}
