/*
 * Runs one bioimpedance (BIA) acquisition across three panels: intro, electrode check with
 * measurement, and confirmation. After btnContinue starts continuous electrode checking on
 * BTDevice, a one-second DispatcherTimer polls the device mode and impedances. It colours the four
 * limb indicators and commits the measurement once every reported limb has stayed under the
 * threshold for four seconds. When the device reports COMPLETED_BIA, the timer stops and the
 * confirmation panel plots five segment spectra and runs a plausibility check against stored
 * history. Accept saves through Sessions, using flags from that check, and awaits the optional
 * refresh callback; cancel and reject hide the control and put the device mode back to IDLE.
 */
using JalneLor.Analysis;
using JalneLor.Device;
using JalneLor.Model;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace JalneLor.Components.BIA
{
    /// <summary>
    /// Interaction logic for BiaAcquisition.xaml
    /// </summary>
    public partial class BiaAcquisition : UserControl
    {
        /// <summary>
        /// These static brushes are shared by all instances; limbs are filled with errBrush until a
        /// reading under the threshold turns them to okBrush.
        /// </summary>
        private static SolidColorBrush errBrush = new SolidColorBrush(Colors.OrangeRed);
        private static SolidColorBrush wrnBrush = new SolidColorBrush(Colors.Yellow);
        private static SolidColorBrush okBrush = new SolidColorBrush(Colors.LightGreen);
        /// <summary>
        /// The constructor sets this timer to tick every second; it runs only from a successful
        /// btnContinue until completion, Terminate, or the device stops being ready.
        /// </summary>
        private DispatcherTimer dtCheck = new DispatcherTimer();

        /// <summary>
        /// Set by Measuring and used as time zero for the progress bar while the device is in
        /// MEASURING_BIA.
        /// </summary>
        private DateTime start;
        /// <summary>
        /// The value is in ohms, and a limb passes only when it is strictly below it, so a reading
        /// of exactly 600 fails.
        /// </summary>
        private const float impThreshold = 600;// maximální impedance DMS, aby byl test validní - 600 ohm 
        /// <summary>
        /// The number of seconds that maps to 100 on the progress bar; for example, 5 s elapsed
        /// gives 5 / 20 * 100 = 25.
        /// </summary>
        private const double measurementLength = 20;// takto dlouho musí trvat náběžná a sestupná hrana kontroly elektrod
        /// <summary>
        /// Awaited with the newly saved session after Accept; when it is null, saving happens
        /// without a callback.
        /// </summary>
        private Func<Session, Task>? refreshAction;
        /// <summary>
        /// True means clips and false means electrodes; it is set from settings, the radio buttons,
        /// or the clips argument of ShowConfirmPage, and is passed both to the plausibility
        /// spectrum and to the saved session.
        /// </summary>
        private bool _useKlipy;
        /// <summary>
        /// Null when no check has run or when the check threw; it drives CheckFlags, the accept log
        /// message and whether acknowledgement is required.
        /// </summary>
        private BiaPlausibility.Result? lastCheck;

        /// <summary>
        /// Wires the timer handler but does not start the timer; only btnContinue_Click starts it.
        /// </summary>
        internal BiaAcquisition(Func<Session, Task>? refresh = null)
        {
            InitializeComponent();
            dtCheck.Tick += Dt_Tick;
            dtCheck.Interval = TimeSpan.FromSeconds(1);
            this.refreshAction = refresh;
        }

        /// <summary>
        /// Initialization method for redrawing the curve
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {

            // Each load returns the control to the intro panel and stops a timer left running from
            // an earlier use.
            gridBiaIntro.Visibility = Visibility.Visible;
            gridBiaMan.Visibility = Visibility.Hidden;
            gridConfirm.Visibility = Visibility.Hidden;
            if (dtCheck.IsEnabled) dtCheck.Stop();
            Initialize();
            InitializeKontaktTypSelection();

            // Catmull-Rom interpolation draws a smooth curve through every measured frequency
            // point of each segment series.
            var ip = OxyPlot.InterpolationAlgorithms.CatmullRomSpline;
            seriesImpLL.InterpolationAlgorithm = ip;
            seriesImpLA.InterpolationAlgorithm = ip;
            seriesImpRL.InterpolationAlgorithm = ip;
            seriesImpRA.InterpolationAlgorithm = ip;
            seriesImpT.InterpolationAlgorithm = ip;
        }

        /// <summary>
        /// Inicializuje výběr typu kontaktu (elektrody/klipy) podle nastavení
        /// </summary>
        private void InitializeKontaktTypSelection()
        {
            // A missing key is treated as false, and only a case-insensitive "true" selects clips.
            var klipyNastaveni = JalneLor.Model.DBSettings.GetKey("KLIPY");
            _useKlipy = (klipyNastaveni ?? "false").Equals("true", StringComparison.OrdinalIgnoreCase);

            // Setting IsChecked raises rbKontaktTyp_Checked, which also switches the images; WPF
            // raises no Checked event if the button is already checked.
            if (_useKlipy)
            {
                rbKlipy.IsChecked = true;
            }
            else
            {
                rbElektrody.IsChecked = true;
            }
        }

        /// <summary>
        /// Event handler pro změnu typu kontaktu
        /// </summary>
        private void rbKontaktTyp_Checked(object sender, RoutedEventArgs e)
        {
            // Both radio buttons share this handler and are told apart by their XAML Name, so
            // renaming either one in XAML silently stops its branch from running.
            if (sender is RadioButton rb && rb.IsChecked == true)
            {
                if (rb.Name == "rbKlipy")
                {
                    _useKlipy = true;
                    imgClamps.Visibility = Visibility.Visible;
                    imgElectrodes.Visibility = Visibility.Hidden;
                }
                else if (rb.Name == "rbElektrody")
                {
                    _useKlipy = false;
                    imgClamps.Visibility = Visibility.Hidden;
                    imgElectrodes.Visibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Every limb starts as failing, so the indicators only turn green after a real reading
        /// arrives.
        /// </summary>
        public void Initialize()
        {
            // inicializace stránky
            txtMeasureTitle.Text = "Připojte elektrody";
            txtMeasureStatus.Text = "měření začne automaticky";
            LArm.Fill = errBrush;
            RArm.Fill = errBrush;
            RLeg.Fill = errBrush;
            LLeg.Fill = errBrush;
            cpb.Value = 0;
        }
        /// <summary>
        /// Called right before CommitBIA so that start is set before the progress branch of
        /// UpdateVisuals reads it.
        /// </summary>
        internal void Measuring()
        {
            txtMeasureTitle.Text = "Probíhá měření";
            txtMeasureStatus.Text = "";
            start = DateTime.Now;
        }

        internal void Reset()
        {
            Initialize();
            InitializeKontaktTypSelection();
            cpb.Value = 0;
        }

        /// <summary>
        /// Runs once per timer tick; Z maps each limb segment to its latest impedance as reported
        /// by the device.
        /// </summary>
        private void UpdateVisuals()
        {
            var Z = BTDevice.ImpedanceCheck;
            if (BTDevice.CurrentMode == BoardMode.COMPLETED_BIA)
            {
                // Stopping the timer and switching to IDLE before showing results means neither
                // branch below runs on this tick, and the confirmation page is shown only once.
                dtCheck.Stop();
                JalneLor.Device.BTDevice.CurrentMode = BoardMode.IDLE;
                ShowConfirmPage(JalneLor.Device.BTDevice.measurement);
            }

            if (BTDevice.CurrentMode == BoardMode.MEASURING_BIA)
            {
                LArm.Fill = okBrush;
                RArm.Fill = okBrush;
                RLeg.Fill = okBrush;
                LLeg.Fill = okBrush;
                // probíhá stahování dat z DMS
                cpb.Value = (DateTime.Now - start).TotalSeconds / measurementLength * 100;
            }
            else if (BTDevice.CurrentMode == BoardMode.STREAMING_EL_CHECK)
            {
                // A segment missing from Z keeps its previous colour and does not block readiness,
                // but a null or empty map always blocks it.
                bool isReady = true;
                if (Z != null)
                {
                    // For example, 450 Ω turns the left arm green, while 600 Ω turns it red and
                    // marks the check as not ready.
                    if (Z.ContainsKey(BiaSegmentName.LeftArm))
                        if (Z[BiaSegmentName.LeftArm] < BiaAcquisition.impThreshold)
                            LArm.Fill = okBrush;
                        else
                        {
                            isReady = false;
                            LArm.Fill = errBrush;
                        }
                    if (Z.ContainsKey(BiaSegmentName.RightArm))
                        if (Z[BiaSegmentName.RightArm] < BiaAcquisition.impThreshold)
                            RArm.Fill = okBrush;
                        else
                        {
                            isReady = false;
                            RArm.Fill = errBrush;
                        }
                    if (Z.ContainsKey(BiaSegmentName.LeftLeg))
                        if (Z[BiaSegmentName.LeftLeg] < BiaAcquisition.impThreshold)
                            LLeg.Fill = okBrush;
                        else
                        {
                            isReady = false;
                            LLeg.Fill = errBrush;
                        }

                    if (Z.ContainsKey(BiaSegmentName.RightLeg))
                        if (Z[BiaSegmentName.RightLeg] < BiaAcquisition.impThreshold)
                            RLeg.Fill = okBrush;
                        else
                        {
                            isReady = false;
                            RLeg.Fill = errBrush;
                        }
                }
                if (Z == null || Z.Count == 0)
                    isReady = false;


                // všechny kontakty musí být licí alespoň 4s po posledním špatném testu
                // pokud podmínky nejsou splněny, ukládáme timestamp posledního špatného testu
                if (!isReady)
                    BTDevice.LastBadImpedance = DateTime.Now;
                else if (BTDevice.LastBadImpedance.AddSeconds(4) <= DateTime.Now)
                {
                    // začínáme s měřením      
                    Measuring();
                    BTDevice.CommitBIA();
                }

            }
        }


        internal void ShowConfirmPage(BIAData data, bool? clips = null)
        {
            // When clips is null, the contact type already chosen on the page is kept.
            if (clips != null) _useKlipy = (bool)clips;

            gridBiaIntro.Visibility = Visibility.Hidden;
            gridBiaMan.Visibility = Visibility.Hidden;
            gridConfirm.Visibility = Visibility.Visible;
            // Frequency is divided by 1000 for the x axis, and each of the five segments is
            // indexed directly, so data must contain all of them.
            seriesImpLA.ItemsSource = data.Segments[BiaSegmentName.LeftArm].Select(x => new DataPoint(x.Frequency / 1000, x.Impedance));
            seriesImpRA.ItemsSource = data.Segments[BiaSegmentName.RightArm].Select(x => new DataPoint(x.Frequency / 1000, x.Impedance));
            seriesImpLL.ItemsSource = data.Segments[BiaSegmentName.LeftLeg].Select(x => new DataPoint(x.Frequency / 1000, x.Impedance));
            seriesImpRL.ItemsSource = data.Segments[BiaSegmentName.RightLeg].Select(x => new DataPoint(x.Frequency / 1000, x.Impedance));
            seriesImpT.ItemsSource = data.Segments[BiaSegmentName.Trunk].Select(x => new DataPoint(x.Frequency / 1000, x.Impedance));
            // Passing true makes OxyPlot re-read the newly assigned ItemsSource values instead of
            // only redrawing.
            plot_BIA.InvalidatePlot(true);
            RunImpedanceCheck(data);
        }


        /// <summary>
        /// Spustí validaci impedancí klientského měření a podle závažnosti nálezu
        /// rozhodne o možnosti přijetí. O závažnější nálezy je třeba vědomé potvrzení
        /// lékařem.
        /// </summary>
        private void RunImpedanceCheck(BIAData data)
        {
            // A failure while building the spectrum, loading history or running the check is
            // logged without printing and leaves lastCheck null, which the summary then treats as
            // severity OK.
            try
            {
                var spectrum = BiaPlausibility.ToSpectrum(data, DateTime.Now, _useKlipy);
                var history = JalneLor.Model.Sessions.GetBiaHistorySpectra();
                lastCheck = BiaPlausibility.Check(spectrum, history);
            }
            catch (Exception ex)
            {
                Errors.Log("Kontrola impedancí selhala", ex, print: false);
                lastCheck = null;
            }

            txtCheckSummary.Text = BiaCheckWarning.Summary(lastCheck);
            txtCheckSummary.Foreground = BiaCheckWarning.BrushFor(lastCheck?.Severity ?? BiaPlausibility.Severity.OK);

            // The label is reset on each run because an earlier result with errors may have
            // changed it.
            btnAccept.Content = "Přijmout";
            bool needsAck = lastCheck != null && lastCheck.NeedsAcknowledgement;
            if (needsAck)
            {
                checkWarning.Show(lastCheck);
                checkWarning.Visibility = Visibility.Visible;
                if (lastCheck.HasErrors) btnAccept.Content = "Přijmout přesto";
            }
            else
            {
                checkWarning.Visibility = Visibility.Collapsed;
            }

            // dokud není nález potvrzen, nelze měření přijmout ani zahodit
            SetConfirmButtons(!needsAck);
        }

        private void SetConfirmButtons(bool enabled)
        {
            btnAccept.IsEnabled = enabled;
            btnReject.IsEnabled = enabled;
            btnHelpBiaCHeck.IsEnabled = enabled;
        }

        /// <summary>
        /// Fired by the warning panel once the finding has been confirmed, and it re-enables the
        /// three confirmation buttons.
        /// </summary>
        private void checkWarning_Acknowledged(object sender, EventArgs e)
        {
            SetConfirmButtons(true);
        }

        /// <summary>
        /// Flag odvozený z výsledku automatické kontroly impedancí.
        /// </summary>
        private BTestFlags CheckFlags
        {
            // Errors take precedence over warnings, and a null result gives NONE, so a check that
            // failed to run saves no check flag.
            get
            {
                if (lastCheck == null) return BTestFlags.NONE;
                if (lastCheck.HasErrors) return BTestFlags.BIA_CHECK_ERROR;
                if (lastCheck.HasWarnings) return BTestFlags.BIA_CHECK_WARNING;
                return BTestFlags.NONE;
            }
        }

        /// <summary>
        /// An exception is logged and open dialogs are cleared, but the timer keeps running and the
        /// handler tries again on the next tick.
        /// </summary>
        private async void Dt_Tick(object sender, EventArgs e)
        {
            try
            {
                // If the device drops out, polling stops and the panel is left as it was.
                if (JalneLor.Device.BTDevice.IsReady == false)
                {
                    dtCheck.Stop();
                    return;
                }
                UpdateVisuals();
            }
            catch (Exception ex)
            {
                Errors.Log(null, ex);
                Dialogs.Clear();
            }
        }

        private void btnContinue_Click(object sender, RoutedEventArgs e)
        {
            // zrušíme funkci tlačítka, pokud nemáme k dispozici připravený BT modul
            if (JalneLor.Device.BTDevice.IsReady == false)
            {
                Visibility = Visibility.Hidden;
                return;
            }

            // On success the control moves on to the measurement panel and starts polling; on
            // failure it hides itself and logs the device message.
            var (ok, msg) = JalneLor.Device.BTDevice.RunContinuousElectrodeCheck();
            if (ok)
            {
                // přesouváme se do druhé fáze stránky
                gridBiaIntro.Visibility = Visibility.Hidden;
                gridBiaMan.Visibility = Visibility.Visible;
                dtCheck.Start();
                return;
            }
            else 
            {
                Visibility = Visibility.Hidden;
                Errors.Log($"Chyba při kontrole elektrod: {msg}"); 
            }
        }

        /// <summary>
        /// Zastaví BIA měření
        /// </summary>
        private void Terminate()
        {
            // Stops polling and device streaming and resets the panels, so that the next showing
            // starts from the intro panel.
            dtCheck.Stop();
            BTDevice.StopStreamingData();
            gridBiaIntro.Visibility = Visibility.Visible;
            gridBiaMan.Visibility = Visibility.Hidden;
            Visibility = Visibility.Hidden;
            InitializeKontaktTypSelection();

            // Only the measuring and completed modes are put back to IDLE here.
            if (JalneLor.Device.BTDevice.CurrentMode == BoardMode.COMPLETED_BIA ||
                JalneLor.Device.BTDevice.CurrentMode == BoardMode.MEASURING_BIA)
                JalneLor.Device.BTDevice.CurrentMode = BoardMode.IDLE;
        }
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Terminate();
        }
        /// <summary>
        /// The wait cursor is also cleared in finally, so a failed save does not leave it stuck; on
        /// failure the control stays visible.
        /// </summary>
        private async void btnAccept_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                // Accepting a measurement despite a finding that needed acknowledgement is logged
                // without printing, together with the check result.
                if (lastCheck != null && lastCheck.NeedsAcknowledgement)
                    Errors.Log($"BIA přijato přes nález kontroly impedancí: {lastCheck}",
                        print: false);
                // The contact type and check flags are stored with the new BIA record before the
                // optional refresh callback gets the resulting session.
                var session = await Sessions.AddNewBiaAndUpdate(_useKlipy, CheckFlags);
                if (refreshAction != null)
                    await refreshAction.Invoke(session);
                Mouse.OverrideCursor = null;
                Visibility = Visibility.Hidden;
            }
            catch (Exception ex)
            {

                Errors.Log("Chyba při ukládání dat: " + ex.Message, ex);
            }
            finally
            {
                Mouse.OverrideCursor = null;
                // Putting COMPLETED_BIA back to IDLE happens whether or not saving succeeded.
                if (JalneLor.Device.BTDevice.CurrentMode == BoardMode.COMPLETED_BIA)
                    JalneLor.Device.BTDevice.CurrentMode = BoardMode.IDLE;
            }
        }
        private void btnReject_Click(object sender, RoutedEventArgs e)
        {
            // Rejecting discards the displayed result without saving it and restores the
            // contact-type choice from settings.
            Visibility = Visibility.Hidden;
            InitializeKontaktTypSelection();

            // v případě, že měření neproběhne, arduino zůstává v režimu připraveném
            // k měření, takže musíme vrátit do standardního stavu
            if (JalneLor.Device.BTDevice.CurrentMode == BoardMode.COMPLETED_BIA)
                JalneLor.Device.BTDevice.CurrentMode = BoardMode.IDLE;
        }

        private void btnHelpBiaCHeck_Click(object sender, RoutedEventArgs e)
        {
            // Opens the help page that explains how to judge a measurement from its impedance
            // curves.
            JalneLor.Dialogs.OpenBrowser("https://docs.example/wiki/bia/kontrola-spravnosti-mereni-podle-krivek-impedance/");
        }
    }
}
