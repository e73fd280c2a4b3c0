/*
 * Shows a live PPG preview from the Bluetooth device together with a force reading, in a panel
 * that starts streaming on construction. A 100 ms timer runs a ten-second warm-up countdown on the
 * continue button, then enables the button only while a PPG signal is reported. The same tick
 * redraws the force plot every time and the raw PPG plot every tenth time. The force readout
 * averages the middle half of the latest force samples. Cancel stops the timers and the stream and
 * hides the panel.
 */
using JalneLor.Device;
using JalneLor.Model;
using OxyPlot;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace JalneLor.Components.PPG
{
    public partial class PPGAcquisitionBasic2 : UserControl
    {
        Func<Session, Task> refreshAction;
        DispatcherTimer dt;
        DispatcherTimer dtPlot;
        DateTime previewStart;
        bool IsRecording;
        bool PoorSignal;
        bool NoSignal = true;
        TimeSpan length = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Counts plot ticks so the raw series refreshes less often than the force series.
        /// </summary>
        long updCounter = 0;
        public PPGAcquisitionBasic2()
        {
            InitializeComponent();
        }
        internal PPGAcquisitionBasic2(Func<Session, Task> refresh)
        {
            InitializeComponent();
            refreshAction = refresh;

            seriesRaw.Visibility = Visibility.Visible;

            if (BTDevice.IsReady)
            {
                BTDevice.Stream_Start_ECG_PPG(HRVPlacement.PPG);
                previewStart = DateTime.Now;
                dt?.Stop();
                // At 100 ms, the timer fires ten times a second.
                dtPlot = new DispatcherTimer() { Interval = TimeSpan.FromMilliseconds(100) };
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
                    btnContinue.Content = (11d - (DateTime.Now - previewStart).TotalSeconds).ToString("0");
                    btnContinue.IsEnabled = false;
                }
            }

            NoSignal = !BTDevice.HasPPGsignal;
            PoorSignal = BTDevice.HasPoorConnection;

            // Because of the post-increment, the first tick (counter 0) refreshes, then every
            // tenth: ticks 0, 10 and 20, about once a second.
            if (updCounter++ % 10 == 0)
            {
                seriesRaw.ItemsSource = BTDevice.GetDynPreview(HRVPlacement.PPG);
                plot_Raw.InvalidatePlot(true);
            }

            var data = BTDevice.GetForcePreview();
            seriesForce.ItemsSource = data;
            plot_Force.InvalidatePlot(true);
            // Needs at least five samples; with fewer samples, or none, the readout shows "0".
            if (data != null && data.Count() > 4)
            {
                // Averages the middle half of the samples. With 8 samples it skips 2 and takes 4
                // (indexes 2 to 5), then divides each Y by 1000. For example, Y values 1000, 1200,
                // 1400 and 1600 show "1.3".
                txtForce.Text = (data.Skip(data.Count() / 4).Take(data.Count()/2).Average(x => x.Y / 1000)).ToString("0.0");
            }
            else
            {
                txtForce.Text = "0";
            }
            
        }

        /// <summary>
        /// Stops both timers, clears both recording flags, ends the stream and hides the panel.
        /// </summary>
        private void EndPPG()
        {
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
