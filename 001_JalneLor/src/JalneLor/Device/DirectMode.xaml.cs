/*
 * A console window for typing raw text commands to BTDevice and showing its replies. The first
 * keypress while the device is ready puts it in SERVICE mode and starts a 500 ms timer that polls
 * for received data and appends it to the output box. Closing the window stops the timer and sets
 * the mode back to IDLE.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace JalneLor.Device
{
    /// <summary>
    /// Interaction logic for DirectMode.xaml
    /// </summary>
    public partial class DirectMode : Window
    {
        /// <summary>
        /// Created on the first keypress; null means no polling is running, which the unload and
        /// close handlers check.
        /// </summary>
        System.Windows.Threading.DispatcherTimer dt;
        public DirectMode()
        {
            InitializeComponent();
            txtCmd.Focus();
        }
        private void txtCmd_KeyDown(object sender, KeyEventArgs e)
        {
            if (!BTDevice.IsReady)
                return;
            BTDevice.CurrentMode = BoardMode.SERVICE;
            lock (this)
            {
                // Only one timer is created, so later keypresses don't add extra Tick handlers.
                if (!(dt != null))
                {
                    dt = new System.Windows.Threading.DispatcherTimer();
                    dt.Interval = TimeSpan.FromMilliseconds(500);
                    dt.Tick += Dt_Tick;
                    dt.Start();
                }
            }
            // Empty text is never sent, and the box is cleared before writing.
            if (e.Key == Key.Enter && txtCmd.Text != "")
            {
                string cmd = txtCmd.Text;
                this.txtCmd.Text = "";
                lock (this)
                {
                    BTDevice.device.Write(cmd);
                }
            }
        }

        private void Dt_Tick(object sender, EventArgs e)
        {
            try
            {
                lock (this)
                {
                    if (BTDevice.IsReady && BTDevice.device.BytesToRead > 0)
                    {
                        // ReadExisting returns whatever has arrived so far, so one tick may append
                        // part of a reply or several replies at once.
                        string o = BTDevice.device.ReadExisting();
                        this.txtOutput.Text += o + Environment.NewLine;
                        this.txtOutput.ScrollToEnd();
                    }
                }
            }
            catch (Exception ex)
            {
                // A read error is shown in the output, and the timer keeps running.
                this.txtOutput.Text += ex.Message + Environment.NewLine;
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (!BTDevice.IsReady)
                return;
            BTDevice.CurrentMode = BoardMode.SERVICE;
        }

        private void Window_Unloaded(object sender, RoutedEventArgs e)
        {
            // The mode goes back to IDLE here only if polling had started.
            if (dt != null)
            {
                dt.Stop();
                dt = null;
                BTDevice.CurrentMode = BoardMode.IDLE;
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (dt != null)
            {
                dt.Stop();
                dt = null;
            }
            // Unlike unloading, closing always resets the mode.
            BTDevice.CurrentMode = BoardMode.IDLE;
        }
    }
}
