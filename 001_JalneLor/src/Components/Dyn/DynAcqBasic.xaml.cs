/*
 * Shows a live PPG preview from BTDevice and holds back the start button until enough time has
 * passed and a signal is present. The callback-taking constructor starts PPG streaming and a 20 ms
 * timer. Each tick updates the button, redraws the plot and refreshes the signal flags. If the
 * device is not ready, the control hides itself. Cancelling stops the timers, the recording flags
 * and the stream, then hides the control.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using JalneLor.Device;
using Microsoft.CognitiveServices.Speech;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Internal;
using Microsoft.Extensions.DependencyInjection;
using JalneLor.Services;
using OxyPlot;
using OxyPlot.Wpf;

namespace JalneLor.Components.Dyn
{
    /// <summary>
    /// Interaction logic for DynAcqBasic.xaml
    /// </summary>
    public partial class DynAcqBasic : UserControl
    {
        private Func<Session, Task> refreshAction;
        private DispatcherTimer dt;
        private DispatcherTimer dtPlot;
        private DateTime previewStart;
        private bool IsRecording = false;
        private bool PoorSignal = false;
        /// <summary>
        /// Starts true so that, when the preview period ends, the button stays disabled until a
        /// tick has actually read a signal.
        /// </summary>
        private bool NoSignal = true;
        private TimeSpan length = TimeSpan.FromSeconds(30);

        public DynAcqBasic()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Only this constructor stores the refresh callback and starts streaming; the
        /// parameterless one just builds the UI.
        /// </summary>
        internal DynAcqBasic(Func<Session, Task> refresh)
        {
            InitializeComponent();

            refreshAction = refresh;

            if (BTDevice.IsReady)
            {
                BTDevice.Stream_Start_ECG_PPG(HRVPlacement.PPG);
                previewStart = DateTime.Now;

                dt?.Stop();

                dtPlot = new();
                dtPlot.Interval = TimeSpan.FromMilliseconds(20);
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
                // After 10 s of preview, the button is enabled only if a signal was seen. The
                // NoSignal value read here comes from the previous tick, because the flags are
                // refreshed further down.
                if (DateTime.Now - previewStart > TimeSpan.FromSeconds(10))
                {
                    btnContinue.Content = $"Spustit měření";
                    btnContinue.IsEnabled = true;

                    if (NoSignal)
                    {
                        btnContinue.Content = $"Žádný signál";
                        btnContinue.IsEnabled = false;
                    }
                    else
                    {
                        btnContinue.Content = $"Spustit měření";
                        btnContinue.IsEnabled = true;
                    }

                }
                else
                {
                    // Countdown label: at 3.4 s elapsed, 11 − 3.4 = 7.6 formats as "8", and it
                    // reaches about 1 just before the 10 s switch.
                    btnContinue.Content = $"{(11 - (DateTime.Now - previewStart).TotalSeconds):0}";
                    btnContinue.IsEnabled = false;
                }
            }

            // The preview series is fetched again on every tick, so the plot must be invalidated
            // afterwards to show it.
            seriesPPG.ItemsSource = BTDevice.GetPPGPreview(HRVPlacement.PPG, true);
            seriesPPG.Visibility = Visibility.Visible;
            NoSignal = !BTDevice.HasPPGsignal;
            PoorSignal = BTDevice.HasPoorConnection;

            plot_ECG_PPG.InvalidatePlot(); // Manuální překreslení grafu;
        }

        private void EndPPG()
        {
            if (dt != null && dt.IsEnabled)
                dt.Stop();
            dtPlot?.Stop();
            IsRecording = false;
            // Clears both the local and the device-wide recording flag before the stream is
            // stopped.
            BTDevice.IsRecording = false;
            BTDevice.StopStreamingData();

            Visibility = Visibility.Collapsed;
        }


        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            EndPPG();
        }

        private void btnContinue_Click(object sender, RoutedEventArgs e) { }

        private async void Dt_TickAsync(object sender, EventArgs e) { }
    }

}
