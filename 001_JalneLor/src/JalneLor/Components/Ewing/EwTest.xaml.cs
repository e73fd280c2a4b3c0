/*
 * Runs a three-part guided test as a WPF user control. The user picks a part with a radio button
 * and enters a blood-pressure reading, and a dispatcher timer then walks a step counter through
 * timed breathing or posture steps with spoken prompts and progress bars. Each step change stores
 * a marker at the current recording time. When a part ends, its two recorders and marker list
 * become a BTRawData entry appended to data. A second continue press attaches the before and after
 * readings to that entry and selects the next part. The save button passes the entries to
 * EndAction, and Cancel stops any running timer.
 */
using MaterialDesignThemes.Wpf;
using JalneLor.Device;
using JalneLor.Speech;
using OxyPlot.Axes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using static JalneLor.Device.BTDevice;
using MessageBox = System.Windows.MessageBox;

namespace JalneLor.Components.Ewing
{
    /// <summary>
    /// Interaction logic for EwTest.xaml
    /// </summary>
    public partial class EwTest : UserControl
    {
        private int phase = 1; //1- E1, 2 - E2, 3 - E3
        private DispatcherTimer E1;
        private DispatcherTimer E2;
        private DispatcherTimer E3;
        private DateTime start;
        /// <summary>
        /// Entries gathered for finished parts, one per completed run; it is emptied only by the
        /// constructor and by a successful save, so repeating a part appends another entry of the
        /// same type.
        /// </summary>
        public List<BTRawData> data = [];
        /// <summary>
        /// Markers for the recording in progress; it is replaced with a new list rather than
        /// cleared, so an entry already added to data keeps its own marker list untouched.
        /// </summary>
        private List<HRVEvent> Events = [];
        /// <summary>
        /// Step counter of the running part, read by the tick handlers and the mark buttons; 0 also
        /// tells btnContinueBP_Click that the blood-pressure reading is the one taken before the
        /// test, and every finished part leaves it non-zero (E1 ends at 10, E2 at 5, E3 at 2).
        /// </summary>
        private int state = 0;
        private string bpBeforeTest = "";
        private string bpAfterTest = "";

        /// <summary>
        /// Awaited by the save button only when at least one entry exists; only code in the same
        /// assembly can assign it.
        /// </summary>
        public Func<Task>? EndAction { get; internal set; }

        public EwTest()
        {
            InitializeComponent();
            // Checking rbE1 can raise rbE1_Checked, so the next lines set the panels explicitly
            // and the first layout does not depend on whether that event fired.
            rbE1.IsChecked = true;
            rbE3.IsChecked = rbE2.IsChecked = false;
            gE1.Visibility = Visibility.Visible;
            gE2.Visibility = gE3.Visibility = Visibility.Hidden;
            data = [];
        }
        private void StartRecording()
        {
            // Fresh recorders are assigned on every start, so the markers' times in AddMarker
            // count from this call.
            recordECG = new StreamRecorder();
            recordPPG = new StreamRecorder();
            IsRecording = true;
        }
        /// <summary>
        /// Positions are in milliseconds of recorded ECG time truncated to int, not sample counts;
        /// the code passed in is the step number at the moment the marker is taken, so a marker
        /// logs which step just ended.
        /// </summary>
        private void AddMarker(int index, string note)
        {
            Events.Add(new HRVEvent()
            {
                Code = index,
                Notes = note,
                Type = HREventType.Marker,
                SamplePos = (int)recordECG.RecordingTime.TotalMilliseconds // marker starts at the END of stream
            });
        }
        /// <summary>
        /// The type string, EW1, EW2 or EW3, is what btnContinueBP_Click later searches for to
        /// attach the blood-pressure readings, so it must match "EW" plus phase.
        /// </summary>
        private void FinishRecording(string type)
        {
            IsRecording = false;
            data.Add(new BTRawData(recordECG, recordPPG, type)
            {
                Placement = HRVPlacement.Hands,
                Events = Events
            });
            gE1.Visibility = gE2.Visibility = gE3.Visibility = Visibility.Hidden;
            // Showing the blood-pressure panel is what lets the user press continue a second time
            // while state is non-zero.
            gBPc.Visibility = Visibility.Visible; //nastaveni tlaku
        }
        private async void btnSaveAndEnd_Click(object sender, RoutedEventArgs e)
        {
            gE1.Visibility = gE2.Visibility = gE3.Visibility = gBPc.Visibility = Visibility.Hidden;
            try
            {
                // If EndAction throws, the clearing below is skipped and the entries stay for
                // another attempt; the exception is only logged because an async void handler
                // would otherwise let it escape.
                if (EndAction != null && data.Count > 0) { await EndAction(); }
                data = [];
            }
            catch (Exception ex) { Errors.Log("EW save", ex); }
        }

        /// <summary>
        /// First step of a run: it only prepares and shows the blood-pressure panel, and the timer
        /// itself is started later by btnContinueBP_Click while state is still 0.
        /// </summary>
        private void btnStartEw_Click(object sender, RoutedEventArgs e)
        {
            UpdateUI();
            btnStartEw.IsEnabled = false;
            state = 0;
            // Resetting state to 0 here is what makes the next continue press take the before-test
            // branch.
            Events = [];
            switch (phase)
            {
                case 1:
                    txtTestInstrukce.Text = "Seďte, klidně.";
                    TTS.SpeakFaF("sedte");
                    break;
                case 2:
                    txtTestInstrukce.Text = "Seďte, klidně.";
                    TTS.SpeakFaF("sedte");
                    break;
                case 3:
                    txtTestInstrukce.Text = "Ležte klidně.";
                    TTS.SpeakFaF("lezte");
                    break;
            }
            gE1.Visibility = gE2.Visibility = gE3.Visibility = Visibility.Hidden;
            gBPc.Visibility = Visibility.Visible;
        }
        /// <summary>
        /// The save button stays disabled with no entries; with, say, two entries, its label ends
        /// in "(2)".
        /// </summary>
        private void UpdateUI()
        {
            if (data.Count > 0)
            {
                btnSaveAndEnd.IsEnabled = true;
                btnSaveAndEnd.Content = $"Uložit a zavřít ({data.Count})";
            }
            else btnSaveAndEnd.IsEnabled = false;
        }

        /// <summary>
        /// Part three: step 0 fills the bar over 10 seconds, step 1 has no case and just waits for
        /// btnStartMarkEw3_Click, and step 2 empties the bar over 40 seconds counted from that
        /// click.
        /// </summary>
        private void E3_Tick(object? sender, EventArgs e)
        {
            double val1, val2;
            var elapsed = DateTime.Now - start;
            switch (state)
            {
                case 0:
                    // At 5 seconds, val1 is 0.5 and the bar shows 50.
                    val1 = elapsed.TotalSeconds / 10;
                    pbE3.Value = val1 * 100;
                    if (elapsed.TotalSeconds >= 10) // 10
                    {
                        AddMarker(state, "setup");
                        state++;
                        arrEw3down.Foreground = Brushes.LightGray;
                        arrEw3up.Foreground = Brushes.LimeGreen;
                        btnStartMarkEw3.IsEnabled = true;
                        TTS.SpeakFaF("postavte_se");
                    }
                    break;
                // Here start was reset by the mark button, so at 30 seconds val2 is 0.75 and the
                // bar shows 25.
                case 2:
                    double t2 = elapsed.TotalSeconds;
                    val2 = t2 / 40;
                    pbE3.Value = 100 - (val2 * 100);
                    if (t2 > 40) // 40
                    {
                        AddMarker(state, "konec");
                        FinishRecording("EW3");
                        arrEw3down.Foreground = Brushes.LimeGreen;
                        arrEw3up.Foreground = Brushes.LimeGreen;
                        E3.Stop();
                        TTS.SpeakFaF("test_ukoncen");
                        gE1.Visibility = gE2.Visibility = gE3.Visibility = Visibility.Hidden;
                        gBPc.Visibility = Visibility.Visible;
                        txtTestInstrukce.Text = "";
                    }
                    break;
            }
        }
        /// <summary>
        /// Part two: 15 seconds of waiting with no bar, then step 1 waits for
        /// btnStartMarkEw2_Click; from that click, step 2 fills the bar for 15 seconds and step 3
        /// empties it for 30 more, both timed from the same start.
        /// </summary>
        private void E2_Tick(object? sender, EventArgs e)
        {
            double val1, val2;
            var elapsed = DateTime.Now - start;
            switch (state)
            {
                case 0: // 0 - 15seconds
                    if (elapsed.TotalSeconds >= 15)
                    {
                        AddMarker(state, "setup");
                        state++;
                        btnStartMarkEw2.IsEnabled = true;
                        TTS.SpeakFaF("nadechnete_se_2");
                    }
                    break;
                case 2:
                    double t2 = elapsed.TotalSeconds;
                    val1 = t2 / 15;
                    pbE2.Value = val1 * 100;
                    if (t2 > 15) // 15 sec
                    {
                        AddMarker(state, "rest");
                        fan1.Foreground = Brushes.LightGray;
                        fan2.Foreground = Brushes.LightGray;
                        btnStartMarkEw2.IsEnabled = false;
                        TTS.SpeakFaF("uvolnete_se");
                        state++;
                    }
                    break;
                // Step 3 keeps the start set by the mark click and subtracts the 15 seconds of
                // step 2; at 30 seconds after the click, val is 15, val2 is 0.5 and the bar shows
                // 50, and the part ends once val passes 30, 45 seconds after the click.
                case 3:
                    var val = (elapsed.TotalSeconds - 15);
                    val2 = val / 30;
                    pbE2.Value = 100 - (val2 * 100);
                    if (val > 30) // 30 sec
                    {
                        E2.Stop();
                        AddMarker(state, "konec");
                        FinishRecording("EW2");
                        state++;
                        TTS.SpeakFaF("test_ukoncen");
                        gE1.Visibility = gE2.Visibility = gE3.Visibility = Visibility.Hidden;
                        gBPc.Visibility = Visibility.Visible;
                        txtTestInstrukce.Text = "";
                    }
                    break;
            }
        }

        /// <summary>
        /// Part one runs on a 0.1-second timer: 10 seconds of countdown, then eight 5-second steps
        /// that alternate inhale and exhale, then 10 seconds of normal breathing timed from a reset
        /// start.
        /// </summary>
        private void E1_Tick(object? sender, EventArgs e)
        {
            var elapsed = DateTime.Now - start;
            switch (state)
            {
                case 0: //pockat 10 sekund
                    // The countdown shows 10 minus elapsed seconds rounded to a whole number.
                    txtEw1cnt.Text = (10 - elapsed.TotalSeconds).ToString("0");
                    if (elapsed.TotalSeconds >= 10)
                    {
                        AddMarker(state, "nádech");
                        state++;
                        txtEw1cnt.Visibility = Visibility.Hidden;
                        TTS.SpeakFaF("nadech_pomalu", -30);
                    }
                    break;
                case 1:
                case 3:
                case 5:
                case 7: // inhale
                    // Each breathing step begins 10 plus 5 times (state minus 1) seconds after
                    // start; for state 3 that is 20 seconds, so at 22.5 seconds t1 is 2.5 and the
                    // bar shows 50.
                    var t1 = elapsed.TotalSeconds - 10 - (5 * (state - 1));
                    var val1 = t1 / 5;
                    pbE1.Value = val1 * 100;
                    if (t1 > 5)
                    {
                        AddMarker(state, "výdech");
                        state++;
                        TTS.SpeakFaF("vydech_pomalu", -30);
                    }
                    break;

                case 2:
                case 4:
                case 6: // exhale
                    var t2 = elapsed.TotalSeconds - 10 - (5 * (state - 1));
                    var val2 = t2 / 5;
                    pbE1.Value = 100 - (val2 * 100);
                    // Each finished exhale colours one lung icon: the icon at index state/2 - 1
                    // turns blue, index 0, 1 and 2 for states 2, 4 and 6, and index 3 after state
                    // 8. So stackLungs needs at least four PackIcon children, and any other child
                    // there throws.
                    if (t2 > 5)
                    {
                        ((stackLungs.Children[(state / 2) - 1] as PackIcon)!).Foreground = Brushes.SkyBlue;
                        AddMarker(state, "nádech");
                        state++;
                        TTS.SpeakFaF("nadech_pomalu", -30);
                    }
                    break;

                case 8: // poslední výdech
                    // State 8 starts 45 seconds after start and ends after 50 seconds.
                    var t3 = elapsed.TotalSeconds - 10 - (5 * (state - 1));
                    var val3 = t3 / 5;
                    pbE1.Value = 100 - (val3 * 100);
                    if (t3 > 5)
                    {
                        AddMarker(state, "konec");
                        txtEw1cnt.Text = "10";
                        txtEw1cnt.Visibility = Visibility.Visible;
                        ((stackLungs.Children[3] as PackIcon)!).Foreground = Brushes.SkyBlue;
                        state++;
                        TTS.SpeakFaF("hotovo_dychat_normal");
                        // Resetting start lets state 9 measure its 10 seconds from zero instead of
                        // from the beginning of the test.
                        start = DateTime.Now;
                    }
                    break;

                case 9:
                    // The bar empties over the final 10 seconds; at 4 seconds val4 is 0.4 and the
                    // bar shows 60.
                    var t4 = elapsed.TotalSeconds;
                    var val4 = t4 / 10;
                    pbE1.Value = 100 - (val4 * 100);
                    if (t4 > 10)
                    {
                        E1.Stop();
                        AddMarker(state, "konec2");
                        FinishRecording("EW1");
                        txtEw1cnt.Text = "10";
                        txtEw1cnt.Visibility = Visibility.Visible;
                        ((stackLungs.Children[3] as PackIcon)!).Foreground = Brushes.SkyBlue;
                        state++;
                        TTS.SpeakFaF("test_ukoncen");
                        gE1.Visibility = gE2.Visibility = gE3.Visibility = Visibility.Hidden;
                        gBPc.Visibility = Visibility.Visible;
                        txtTestInstrukce.Text = "";
                        L1.Foreground = L2.Foreground = L3.Foreground = L4.Foreground = Brushes.LightGray;
                        txtEw1cnt.Text = "";
                    }
                    break;
            }
        }
        /// <summary>
        /// Selecting a part only sets phase and resets its panel; nothing starts until the start
        /// and continue buttons are pressed.
        /// </summary>
        private void rbE1_Checked(object sender, RoutedEventArgs e)
        {
            phase = 1;
            // The guard skips the panel work when the handler runs before the named elements
            // exist, as can happen while InitializeComponent is still loading the XAML.
            if (gE1 != null)
            {
                btnStartEw.IsEnabled = true;
                gE1.Visibility = Visibility.Visible;
                gE2.Visibility = Visibility.Hidden;
                gE3.Visibility = Visibility.Hidden;
                gBPc.Visibility = Visibility.Hidden;
                L1.Foreground = L2.Foreground = L3.Foreground = Brushes.LightGray;
                pbE1.Value = 0;
            }
        }

        private void rbE2_Checked(object sender, RoutedEventArgs e)
        {
            phase = 2;
            if (gE1 != null)
            {
                btnStartEw.IsEnabled = true;
                gE1.Visibility = Visibility.Hidden;
                gE2.Visibility = Visibility.Visible;
                gE3.Visibility = Visibility.Hidden;
                gBPc.Visibility = Visibility.Hidden;
                fan1.Foreground = Brushes.LightGray;
                fan2.Foreground = Brushes.LightGray;
                pbE2.Value = 0;
            }
        }

        private void rbE3_Checked(object sender, RoutedEventArgs e)
        {
            phase = 3;
            if (gE1 != null)
            {
                btnStartEw.IsEnabled = true;
                gE1.Visibility = Visibility.Hidden;
                gE2.Visibility = Visibility.Hidden;
                gE3.Visibility = Visibility.Visible;
                gBPc.Visibility = Visibility.Hidden;
                arrEw3down.Foreground = Brushes.LightGray;
                arrEw3up.Foreground = Brushes.LightGray;
                pbE3.Value = 0;
            }
        }

        /// <summary>
        /// The user marks the start of the held-breath step; jumping straight to state 2 and
        /// resetting start makes the E2 tick handler time steps 2 and 3 from this click.
        /// </summary>
        private void btnStartMarkEw2_Click(object sender, RoutedEventArgs e)
        {
            AddMarker(state, "mark");
            state = 2;
            start = DateTime.Now;
            btnStartMarkEw2.IsEnabled = false;
            fan1.Foreground = Brushes.LightGray;
            fan2.Foreground = Brushes.LimeGreen;
        }

        /// <summary>
        /// Same jump for part three: state 2 and a new start let the tick handler count the 40
        /// seconds from this click.
        /// </summary>
        private void btnStartMarkEw3_Click(object sender, RoutedEventArgs e)
        {
            AddMarker(state, "mark");
            state = 2;
            start = DateTime.Now;
            btnStartMarkEw3.IsEnabled = false;
        }

        /// <summary>
        /// Handles both blood-pressure entries of a part, told apart by state: 0 means before the
        /// test, and any other value means the part has finished.
        /// </summary>
        private void btnContinueBP_Click(object sender, RoutedEventArgs e)
        {
            gE1.Visibility = gE2.Visibility = gE3.Visibility = gBPc.Visibility = Visibility.Hidden;
            if (state == 0)
            {
                bpBeforeTest = txtBP.Text;
                btnSaveAndEnd.IsEnabled = false; // while recording
                rbSelect.IsEnabled = false;
                start = DateTime.Now; // obecna cast
                StartRecording();
                Events = [];
                // Each part gets a new timer and handler subscription; part one ticks every 0.1
                // seconds, parts two and three every 0.5 seconds.
                switch (phase)
                {
                    case 1:
                        E1 = new DispatcherTimer { Interval = TimeSpan.FromSeconds(0.1) };
                        E1.Tick += E1_Tick;
                        TTS.SpeakFaF("dychejte_klidne");
                        E1.Start(); //state 0
                        gE1.Visibility = Visibility.Visible;
                        break;

                    case 2:
                        E2 = new DispatcherTimer { Interval = TimeSpan.FromSeconds(0.5) };
                        fan1.Foreground = Brushes.LimeGreen;
                        fan2.Foreground = Brushes.LightGray;
                        E2.Tick += E2_Tick;
                        TTS.SpeakFaF("pripravte_se_nadech");
                        E2.Start(); //state 0
                        gE2.Visibility = Visibility.Visible;
                        break;

                    case 3:
                        E3 = new DispatcherTimer { Interval = TimeSpan.FromSeconds(0.5) };
                        arrEw3down.Foreground = Brushes.LimeGreen;
                        arrEw3up.Foreground = Brushes.LightGray;
                        E3.Tick += E3_Tick;
                        TTS.SpeakFaF("lezte_v_klidu");
                        E3.Start(); //state 0
                        gE3.Visibility = Visibility.Visible;
                        break;
                }
            }
            else
            {
                // After-test branch: it re-enables selection, refreshes the save button and stores
                // the second reading.
                btnStartEw.IsEnabled = true;
                rbSelect.IsEnabled = true;
                bpAfterTest = txtBP.Text;
                UpdateUI();
                // Takes the newest entry of the current part, so with a part run twice, the
                // readings go to the latest run; if none matches, the readings are dropped.
                var last = data.LastOrDefault(x => x.Type == $"EW{phase}");
                if (last != null)
                {
                    // Both readings are stored as blood-pressure events whose SamplePos values of
                    // 0 and 1 mark before and after, not recording times.
                    last.Events.Add(new HRVEvent()
                    {
                        Type = HREventType.BloodPressure,
                        SamplePos = 0,
                        Notes = bpBeforeTest
                    });
                    last.Events.Add(new HRVEvent()
                    {
                        Type = HREventType.BloodPressure,
                        SamplePos = 1,
                        Notes = bpAfterTest
                    });
                }

                // Moves to the next part by checking its radio button, whose handler sets phase;
                // after part three nothing changes and phase stays 3.
                if (phase == 1)
                {
                    rbE1.IsChecked = false;
                    rbE2.IsChecked = true;
                }
                else if (phase == 2)
                {
                    rbE1.IsChecked = false;
                    rbE2.IsChecked = false;
                    rbE3.IsChecked = true;
                }
                // Back to 0 so the next continue press is again read as the before-test entry.
                state = 0;
            }
            // Cleared in both branches so each reading is typed fresh.
            txtBP.Text = "";
        }
        /// <summary>
        /// Null-conditional checks let this run even when a part's timer was never created; it only
        /// stops timers and leaves state, data and the recorders as they are.
        /// </summary>
        public void Cancel()
        {
            //Stop the ongoing E1/E2/E3
            if (E1?.IsEnabled ?? false) E1.Stop();
            if (E2?.IsEnabled ?? false) E2.Stop();
            if (E3?.IsEnabled ?? false) E3.Stop();
        }
        /// <summary>
        /// Same as Cancel, but any exception it throws is swallowed.
        /// </summary>
        internal void Terminate()
        {
            try
            {
                Cancel();
            }
            catch
            {
            }
        }
    }
}
