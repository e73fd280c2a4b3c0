/*
 * Streams PPG from the Bluetooth device and plots the filtered preview every 20 ms while the panel
 * is open. For the first ten seconds the continue button shows a countdown and stays disabled.
 * After that it is enabled only while the device reports a PPG signal. Construction starts the
 * stream and timer if the device is ready and otherwise hides the panel. Cancel stops the timers
 * and the stream and hides the panel.
 */
using JalneLor.Device;
using JalneLor.Model;
using OxyPlot;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using OxyPlot.Series;

namespace JalneLor.Components.PPG
{
    public partial class PPGAcquisitionBasic3 : UserControl
    {
        Func<Session, Task> refreshAction;
        DispatcherTimer dt;
        DispatcherTimer dtPlot;
        DateTime previewStart;
        bool IsRecording;
        bool PoorSignal;
        /// <summary>
        /// Assumes no signal until a tick has read the device flag.
        /// </summary>
        bool NoSignal = true;
        TimeSpan length = TimeSpan.FromSeconds(30);
        public PPGAcquisitionBasic3()
        {
            InitializeComponent();
        }
        internal PPGAcquisitionBasic3(Func<Session, Task> refresh)
        {
            InitializeComponent();
            refreshAction = refresh;

            if (BTDevice.IsReady)
            {
                BTDevice.Stream_Start_ECG_PPG(HRVPlacement.PPG);
                previewStart = DateTime.Now;
                dt?.Stop();
                // At 20 ms, the preview redraws about fifty times a second.
                dtPlot = new DispatcherTimer() { Interval = TimeSpan.FromMilliseconds(20) };
                dtPlot.Tick += DtPlot_Tick;
                dtPlot.Start();
            }
            else
            {
                Visibility = Visibility.Collapsed;
            }
        }

        private void DtPlot_Tick(object sender, EventArgs e)
        {
            if (!IsRecording)
            {
                if (DateTime.Now - previewStart > TimeSpan.FromSeconds(10))
                {
                    btnContinue.Content = "Spustit měření";
                    btnContinue.IsEnabled = true;
                    if (NoSignal)
                    {
                        btnContinue.Content = "Žádný signál";
                        btnContinue.IsEnabled = false;
                    }
                    else
                    {
                        btnContinue.Content = "Spustit měření";
                        btnContinue.IsEnabled = true;
                    }
                }
                else
                {
                    // Counts from 11 down to 1 during the warm-up. For example, 4.6 s elapsed
                    // gives 6.4, shown as "6".
                    btnContinue.Content = (11d - (DateTime.Now - previewStart).TotalSeconds).ToString("0");
                    btnContinue.IsEnabled = false;
                }
            }

            // Asks the device for the filtered preview instead of the raw one.
            seriesPPG.ItemsSource = BTDevice.GetPPGPreview(HRVPlacement.PPG, filtered: true); ;
            seriesPPG.Visibility = Visibility.Visible;
            NoSignal = !BTDevice.HasPPGsignal;
            PoorSignal = BTDevice.HasPoorConnection;

            plot_ECG_PPG.InvalidatePlot(true);
        }

        private void EndPPG()
        {
            // Stops both timers, clears both recording flags and ends the stream before hiding the
            // panel.
            dtPlot?.Stop();
            if (dt != null && dt.IsEnabled)
            {
                dt.Stop();
            }
            IsRecording = false;
            BTDevice.IsRecording = false;
            BTDevice.StopStreamingData();
            Visibility = Visibility.Collapsed;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            EndPPG();
        }

        private void btnContinue_Click(object sender, RoutedEventArgs e)
        {
            
        }

        private async void Dt_TickAsync(object sender, EventArgs e)
        {
           
        }
    }
}
