/*
 * Runs a PPG capture from the Bluetooth device inside a panel. Construction starts the stream and
 * a 20 ms preview timer; each tick redraws the PPG plot and reads the signal flags, and for the
 * first ten seconds it shows a countdown on the continue button before enabling it only when a
 * signal is present. The first click starts a recording and a one-second timer, and a second click
 * aborts it. The one-second tick stops everything after 30 recorded seconds, stores a new session,
 * passes it to the refresh callback and hides the panel.
 */
using JalneLor.Device;
using JalneLor.Model;
using OxyPlot;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Input;

namespace JalneLor.Components.PPG
{
    public partial class PPGAcquisitionBasic : UserControl
    {
        /// <summary>
        /// Receives the newly stored session after a full recording; when it is null the session is
        /// still stored.
        /// </summary>
        Func<Session, Task> refreshAction;
        DispatcherTimer dt;
        /// <summary>
        /// Keeps redrawing during recording as well as during the preview; only EndPPG or the
        /// automatic stop halts it.
        /// </summary>
        DispatcherTimer dtPlot;
        DateTime previewStart;
        bool IsRecording;
        bool PoorSignal;
        /// <summary>
        /// Starts true, so no signal is assumed until a tick has read the device flag.
        /// </summary>
        bool NoSignal = true;
        /// <summary>
        /// Both the countdown text and the automatic stop measure against this length.
        /// </summary>
        TimeSpan length = TimeSpan.FromSeconds(30);
        public PPGAcquisitionBasic()
        {
            InitializeComponent();
        }
        internal PPGAcquisitionBasic(Func<Session, Task> refresh)
        {
            InitializeComponent();
            refreshAction = refresh;

            // Without a ready device, the panel hides at once and no timer starts.
            if (BTDevice.IsReady)
            {
                BTDevice.Stream_Start_ECG_PPG(HRVPlacement.PPG);
                previewStart = DateTime.Now;
                dt?.Stop();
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
            // While recording, the button keeps the stop label set by the click handler, because
            // this tick skips the button logic.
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
                    // Shows the warm-up countdown. At 0.3 s elapsed, 11 - 0.3 = 10.7 shows "11",
                    // and at 9.8 s, 1.2 shows "1".
                    btnContinue.Content = (11d - (DateTime.Now - previewStart).TotalSeconds).ToString("0");
                    btnContinue.IsEnabled = false;
                }
            }

            seriesPPG.ItemsSource = BTDevice.GetPPGPreview(HRVPlacement.PPG);
            seriesPPG.Visibility = Visibility.Visible;
            // These flags are read after the button logic, so a change reaches the button one tick
            // later.
            NoSignal = !BTDevice.HasPPGsignal;
            PoorSignal = BTDevice.HasPoorConnection;

            plot_ECG_PPG.InvalidatePlot(true);
        }

        /// <summary>
        /// Stops both timers, clears the local and device recording flags, ends the stream and
        /// hides the panel, without saving anything.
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
            if (!IsRecording)
            {
                // New recorders are assigned before the device flag is set, so each run records
                // into fresh objects.
                IsRecording = true;
                BTDevice.recordECG = new StreamRecorder();
                BTDevice.recordPPG = new StreamRecorder();
                BTDevice.IsRecording = true;
                btnContinue.Content = "Ukončit měření";
                txtCountdownTitle.Text = "Probíhá měření";

                btnContinue.Style = this.TryFindResource("MaterialDesignRaisedAccentButton") as Style;
                // Any earlier countdown timer is stopped before it is replaced, so only one tick
                // handler stays active.
                if (dt != null)
                {
                    dt.Stop();
                }
                dt = new System.Windows.Threading.DispatcherTimer();
                dt.Interval = new TimeSpan(0, 0, 1);
                dt.Tick += Dt_TickAsync;
                dt.Start();
            }
            else
            {
                // Aborts the run: the countdown resets to the full length and nothing is saved.
                // The stream keeps running, so the preview continues.
                IsRecording = false;
                BTDevice.IsRecording = false;
                btnContinue.Content = "Spustit měření";
                txtCountdownTitle.Text = "Délka měření (sekundy)";

                btnContinue.Style = this.TryFindResource("MaterialDesignRaisedButton") as Style;
                txtCountdown.Text = (length.TotalSeconds).ToString("0");

                dt.Stop();
            }
        }

        private async void Dt_TickAsync(object sender, EventArgs e)
        {
            try
            {
                if (IsRecording)
                {
                    // Remaining time comes from the ECG recorder's elapsed time, not wall-clock
                    // time. For example, 12.4 s recorded leaves 17.6, shown as "18".
                    TimeSpan ts = length - BTDevice.recordECG.RecordingTime;
                    txtCountdown.Text = (ts.TotalSeconds).ToString("0");

                    if (BTDevice.recordECG.RecordingTime > length)
                    {
                        // Timers, streaming and flags are all stopped before the await, so no
                        // further tick can re-enter this branch while the session is saved.
                        dt.Stop();
                        dtPlot?.Stop();
                        txtCountdown.Text = "0";
                        BTDevice.StopStreamingData();
                        IsRecording = false;
                        BTDevice.IsRecording = false;

                        Mouse.OverrideCursor = Cursors.Wait;
                        Session session = await Sessions.AddNewPpgAndUpdate();
                        if (refreshAction != null)
                        {
                            await refreshAction(session);
                        }
                        Mouse.OverrideCursor = null;
                        Visibility = Visibility.Collapsed;
                    }
                }
            }
            catch (Exception ex)
            {
                Errors.Log("Chyba DtPpg " + ex.Message, ex);
            }
        }
    }
}
