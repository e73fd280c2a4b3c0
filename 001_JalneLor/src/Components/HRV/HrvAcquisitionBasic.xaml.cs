/*
 * Runs an HRV measurement screen. On construction it starts the ECG/PPG stream and a fast preview
 * timer. The start button stays locked until the preview has run, a signal is present and a
 * background ECG quality check passes. A one-second timer then records timed segments: a single
 * test saves the current ECG/PPG recorders, ORT mode chains three timed phases into a list before
 * saving, and the Ewing panel hands over its own segment list through EndAction. Saving lets the
 * operator retry or fall back to a recovery file, then refreshes the visit, tears the screen down
 * through EndHRV and reports recording or analysis problems. State is shared through instance
 * flags and the static BTDevice, whose IsRecording flag is kept in step with the local one, and
 * most steps append to a static in-memory log that Ctrl+Shift+D writes to a file.
 */
using Microsoft.Win32;
using JalneLor.Analysis;
using JalneLor.Analysis.Ecg;
using JalneLor.Device;
using JalneLor.Model;
using JalneLor.Speech;
using OxyPlot;
using OxyPlot.Series;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace JalneLor.Components.HRV
{
    /// <summary>
    /// Interaction logic for HrvAcquisitionBasic.xaml
    /// </summary>
    public partial class HrvAcquisitionBasic : UserControl
    {

        // A global log accessible from anywhere in the application for debugging
        public static StringBuilder DebugLog = new StringBuilder();
        /// <summary>
        /// Starts true so the start button stays locked until the first preview tick sees an ECG or
        /// PPG signal; Dt_Tick recomputes it at the end of each tick, so the button gating on the
        /// next tick uses this value, and EndHRV sets it back to true.
        /// </summary>
        bool NoSignal = true;
        bool PolarConnected;

        /// <summary>
        /// Reason text from the last live ECG evaluation, appended to the poor-signal label; the
        /// initial value is shown until the first background evaluation finishes.
        /// </summary>
        string liveReason = "čekám na signál";
        /// <summary>
        /// Time the last live evaluation was started; EvaluateLiveQuality uses it to space
        /// evaluations at least 500 ms apart.
        /// </summary>
        DateTime lastLiveEval = DateTime.MinValue;

        /// <summary>
        /// noConnCnt counts preview ticks that saw a poor connection while recording, and Dt2_Tick
        /// aborts the measurement once it passes 5000. ortPhase is the current ORT phase, from 1 to
        /// 3: it advances after phases 1 and 2 and is set back to 1 on a manual stop and in EndHRV.
        /// </summary>
        int noConnCnt, ortPhase = 1;

        /// <summary>
        /// refreshAction reloads the visit after a successful save. dt is the preview timer (UI,
        /// signal gating, plots) and dt2 is the one-second measurement timer that exists only while
        /// a segment is being timed.
        /// </summary>
        Func<Session, Task> refreshAction; DispatcherTimer? dt, dt2;

        /// <summary>
        /// Time the stream was started. The preview countdown, the 10 s unlock of the start button
        /// and the 8.5 s settling delay for the live ECG check are all measured from it.
        /// </summary>
        DateTime previewStart;

        /// <summary>
        /// liveOk gates the start button for ECG-based tests. liveBusy keeps only one background
        /// evaluation running at a time, and liveFails counts consecutive failed evaluations, so a
        /// brief bad stretch does not lock a button that was already green.
        /// </summary>
        bool IsRecording, PoorSignal, liveOk = false, liveBusy = false; int liveFails = 0; const int LiveFailsToBlock = 4;
        /// <summary>
        /// Parameterless constructor: it only builds the UI and the log shortcut. It sets no
        /// refresh callback and does not start the stream, so a save made from an instance built
        /// this way skips the visit refresh.
        /// </summary>
        internal HrvAcquisitionBasic()
        {
            InitializeComponent();
            SetupDebugLogSaveShortcut();
            Log("HrvAcquisitionBasic default constructor called.");
        }

        /// <summary>
        /// Length of one timed segment, default 300 s; rbHRV3 sets it to 180 s and rbOrto to 300 s,
        /// and Dt2_Tick ends a segment once the recorder's time exceeds it.
        /// </summary>
        private TimeSpan length = TimeSpan.FromSeconds(300);
        /// <summary>
        /// Tag stored with the saved measurement; it also selects the flow: "ORT" runs the
        /// three-phase path, "EW" is set by the Ewing handlers, and any other value saves a single
        /// recording.
        /// </summary>
        string analysisTag = "B5";
        BTestFlags _flags;
        /// <summary>
        /// Electrode placement, used for the preview buffers, for the stored raw data and to skip
        /// the live ECG check when set to PPG; the stream itself is started with the value it has
        /// at construction.
        /// </summary>
        HRVPlacement placement = HRVPlacement.Hands;

        /// <summary>
        /// Working list of finished ORT phases. It is saved only after phase 3 and is discarded on
        /// a manual stop, on cancel and in EndHRV.
        /// </summary>
        List<BTRawData> ortodata = new List<BTRawData>();

        /// <summary>
        /// Main constructor. It records whether a BLE ECG device object reports a connection, so
        /// the stream can start even when BTDevice.IsReady is false. It wires the Ewing panel's
        /// completion to a save and then immediately runs the same start logic as the continue
        /// button, so the intro grid is replaced by the warmup grid at once or the control
        /// collapses with an error.
        /// </summary>
        internal HrvAcquisitionBasic(Func<Session, Task> refresh, BTestFlags flags = BTestFlags.NONE)
        {
            InitializeComponent();
            SetupDebugLogSaveShortcut();
            Log($"HrvAcquisitionBasic constructor called. Flags: {flags}");

            this.PolarConnected = BTDevice.bleEcgDevice?.IsConnected == true;
            Log($"PolarConnected: {this.PolarConnected}");

            this._flags = flags;
            refreshAction = refresh;
            gridIntro.Visibility = Visibility.Visible;
            gridWarmup.Visibility = Visibility.Collapsed;

            ewingPanel.EndAction = async () =>
            {
                Log($"ewingPanel.EndAction triggered. analysisTag: {analysisTag}, placement: {placement}, flags: {_flags}, segments: {ewingPanel.data.Count}");
                // The tag is forced to "EW" here, whatever mode was selected before, so the Ewing
                // segments are stored under that analysis.
                analysisTag = "EW"; // set the correct tag
                
                await SaveAndCloseAsync(ewingPanel.data, "Ewing");
                // The list is replaced after the save, so the unsaved-data check in
                // btnCancel2_Click then sees zero Ewing segments.
                ewingPanel.data = new();
            };
            Log("HrvAcquisitionBasic constructor: Calling btnContinue_Click implicitly.");
            btnContinue_Click(this, null);
        }


        /// <summary>
        /// Stops the measurement timer and the stream, then saves either multidata (ORT phases or
        /// Ewing segments) or, when it is null, a single record built from the current ECG and PPG
        /// recorders. If either recorder is null, single stays null too. After the save loop it
        /// refreshes the visit, always calls EndHRV, and speaks and reports only when the data
        /// reached the database.
        /// </summary>
        private async Task SaveAndCloseAsync(List<BTRawData>? multidata, string where)
        {
            // The timer is stopped first so no further tick can reach the segment-end logic while
            // the save is being awaited.
            if (dt2 != null) dt2.Stop();
            IsRecording = false;
            BTDevice.IsRecording = false;
            BTDevice.StopStreamingData();

            BTRawData? single = null;
            // A single record is built only for the single-recording path; with multidata present
            // the current recorders are not added separately.
            if (multidata == null && BTDevice.recordECG != null && BTDevice.recordPPG != null)
            {
                single = new BTRawData(BTDevice.recordECG, BTDevice.recordPPG, analysisTag) { Placement = placement };
            }

            // If the database save fails, the operator is asked: "Yes" retries (as often as needed),
            // "No" writes the raw data to a recovery file instead. After a successful save the visit
            // display is always refreshed so the new record shows up.
            bool saved = false;
            while (!saved)
            {
                Mouse.OverrideCursor = Cursors.Wait;
                try
                {
                    Log($"SaveAndCloseAsync ({where}): calling Sessions.AddNewHrvAndUpdate.");
                    await Sessions.AddNewHrvAndUpdate(analysisTag, placement, _flags, multidata, single);
                    Log($"SaveAndCloseAsync ({where}): saved as HRP {Sessions.LastSavedHrv?.Id}.");
                    saved = true;
                }
                catch (Exception ex)
                {
                    Mouse.OverrideCursor = null;
                    string reason = ex.InnerException != null ? ex.Message + "\n" + ex.InnerException.Message : ex.Message;
                    Log($"SaveAndCloseAsync ({where}): save failed: {ex}");
                    Errors.Log("Uložení HRV měření selhalo (" + where + ")", ex);

                    var rc = MessageBox.Show(
                        "Měření se NEPODAŘILO uložit do databáze.\n\nDůvod: " + reason +
                        "\n\nNaměřená data jsou stále v paměti programu, nic se zatím neztratilo.\n\n" +
                        "Ano = zkusit uložit znovu\n" +
                        "Ne = neukládat do karty klienta (data se odloží do záložního souboru)",
                        "Měření nebylo uloženo", MessageBoxButton.YesNo, MessageBoxImage.Error, MessageBoxResult.Yes);

                    // Retrying runs the whole save again with the same in-memory data; the loop
                    // only ends on success or on a "No" answer.
                    if (rc == MessageBoxResult.Yes) continue;

                    // A null return means even the recovery file could not be written, and the
                    // following message then tells the operator the record is lost.
                    string bak = Sessions.SaveRecoveryCopy(analysisTag, placement, multidata, reason, single);
                    MessageBox.Show(
                        bak != null
                            ? "Měření NENÍ v kartě klienta.\n\nZáložní kopie naměřených dat byla uložena do souboru:\n" + bak +
                              "\n\nZáznam z ní lze obnovit — předejte prosím tento soubor (a soubor .json vedle něj) technické podpoře."
                            : "Měření NENÍ v kartě klienta a nepodařilo se ho uložit ani do záložního souboru. Záznam je ztracen, měření je třeba zopakovat.",
                        "Měření nebylo uloženo", MessageBoxButton.OK, bak != null ? MessageBoxImage.Warning : MessageBoxImage.Error);
                    break;
                }
                finally { Mouse.OverrideCursor = null; }
            }

            // The saved record and its integrity report are read right after the save, before
            // refreshAction runs, and are handed to ShowPostSaveReport.
            HRPMeasurement? savedHrv = saved ? Sessions.LastSavedHrv : null;
            var integrity = saved ? Sessions.LastSavedIntegrity : null;

            // A failed refresh does not undo the save; it is logged and the operator is asked to
            // reselect the visit.
            if (saved && refreshAction != null)
            {
                Mouse.OverrideCursor = Cursors.Wait;
                try { await refreshAction(Sessions.Session); }
                catch (Exception ex)
                {
                    Errors.Log("Obnovení zobrazení po uložení HRV selhalo", ex);
                    MessageBox.Show("Měření bylo uloženo, ale nepodařilo se obnovit zobrazení návštěvy:\n" + ex.Message +
                                    "\n\nVyberte prosím návštěvu znovu v seznamu.", "Měření uloženo", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                finally { Mouse.OverrideCursor = null; }
            }

            // Teardown runs whether or not the data were saved, so the screen closes in both
            // outcomes.
            EndHRV();
            if (saved)
            {
                TTS.SpeakFaF("mereni_dokonceno"); // "Measurement completed."

                // Tell the OPERATOR about a bad recording — the patient got "Measurement completed." and NOTHING else.
                ShowPostSaveReport(savedHrv, integrity);
            }
        }

        /// <summary>
        /// After a successful database save, the operator is told whether anything about the recording
        /// is wrong — it is ALWAYS kept and only flagged, so it can be explained, repeated, discussed.
        /// Covers the three states a saved record can be in:
        ///  1) recording had holes / the link was lost (see RecordingIntegrity);
        ///  2) the waveform was NOT READABLE and the analysis had to be refused;
        ///  3) the analysis errored outright.
        /// </summary>
        static void ShowPostSaveReport(HRPMeasurement? saved, List<RecordingIntegrity.SegmentReport>? integrity)
        {
            // Builds a list of operator-facing problem lines and a separate list of technical
            // details for the error log. If no lines are collected it shows nothing. A fatal
            // problem changes the title and turns the advice into "repeat the measurement".
            if (saved == null) return; // nothing was saved — nothing to say

            try
            {
                var lines = new List<string>();
                var tech  = new List<string>();
                bool fatal = false;

                // 1) Recording integrity (holes / disconnect).
                string? integrityText = RecordingIntegrity.Describe(integrity);
                if (integrityText != null)
                {
                    lines.Add("Záznam není úplný:\n" + integrityText);
                    // Missing data make the report fatal only when some segment is both incomplete
                    // and marked serious; other gaps still print but count as a warning.
                    fatal = fatal || integrity.Any(x => x.IsIncomplete && x.IsSerious);
                }

                // 2) Unusable signal / aborted analysis / 3) errored analysis.
                if (Sessions.AnalysisErrors.TryGetValue(saved.Id, out string? analysisError))
                {
                    lines.Add("Záznam se nepodařilo vyhodnotit:\n• " + analysisError);
                    fatal = true;
                }
                else
                {
                    // The results are read from the record in the refreshed session; a parse
                    // exception is swallowed, which leaves hres null.
                    var hrpSaved = Sessions.Session?.HRPs?.FirstOrDefault(x => x.Id == saved.Id);
                    HRVResults? hres = null;
                    try { hres = hrpSaved?.GetResults<HRVResults>(); } catch { }
                    if (hres?.Segments != null)
                    {
                        var notReadable = new List<string>();
                        var unanalyzable = new List<string>();
                        for (int i = 0; i < hres.Segments.Count; i++)
                        {
                            var q = hres.Segments[i].Quality;
                            // Only segments whose verdict is Unusable are reported. Physically
                            // damaged ones are listed as unreadable and make the report fatal; the
                            // rest only ask the operator to check the ECG editor.
                            if (q == null || q.Verdict != EcgVerdict.Unusable) continue;
                            var lbl = RecordingIntegrity.LabelFor(hres.Segments[i].Label, i, hres.Segments.Count);
                            (q.PhysicallyDamaged ? notReadable : unanalyzable).Add("• " + lbl + ": " + q.OperatorSummary);
                            // technical detail goes to the error log, not into the result window
                            tech.Add($"{lbl}: {q.VerdictText} — {string.Join("; ", q.Reasons)} " +
                                     $"(usable {q.UsableFrac:P0}, physically bad {q.PhysicalBadFrac:P0}, hole {q.LongestHoleS:F0} s, NN {q.NnCount})");
                        }
                        if (notReadable.Count > 0)
                        {
                            lines.Add("Signál EKG nebyl čitelný:\n" + string.Join("\n", notReadable));
                            fatal = true;
                        }
                        if (unanalyzable.Count > 0)
                        {
                            lines.Add("Záznam se nepodařilo spolehlivě vyhodnotit:\n" + string.Join("\n", unanalyzable) +
                                      "\nZáznam si prohlédněte v editoru EKG.");
                        }
                    }
                    else if (hrpSaved != null && hrpSaved.Results == null)
                    {
                        lines.Add("Záznam zatím nemá vypočtené výsledky.");
                        fatal = true;
                    }
                }

                // Lines are only collected above; the report is assembled and shown below only
                // when at least one exists.
                if (lines.Count == 0) return; // good recording — nothing to report

                string report =
                    $"Měření z {saved.Time:d. M. yyyy H:mm} BYLO ULOŽENO do karty klienta, ale:\n\n" +
                    string.Join("\n\n", lines) +
                    "\n\n" +
                    (fatal
                        ? "Doporučení: měření zopakujte."
                        : "Výsledky berte s rezervou; při pochybnosti měření zopakujte.") +
                    (integrityText != null
                        ? "\nPři výpadcích spojení: přístroj mějte co nejblíže počítači (Bluetooth adaptéru), bez překážek mezi nimi, a zkontrolujte baterie přístroje."
                        : "") +
                    "\n\nUložená surová data zůstávají v kartě klienta a nemažou se.";

                // technical context also goes to the error log
                Errors.Log(tech.Count > 0
                    ? report + "\n[technical] " + string.Join(" | ", tech)
                    : report);

                MessageBox.Show(report, fatal ? "Měření uloženo — záznam je vadný" : "Měření uloženo — upozornění",
                                MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception rex)
            {
                Errors.Log("ShowPostSaveReport", rex);
            }
        }

        // --- Dropout watchdog -------------------------------------------------------------------
        int stallLastCount = -1; DateTime stallLastGrowth = DateTime.Now, stallLastBeep = DateTime.MinValue; bool stallActive;

        /// <summary>
        /// Watches that the recording is actually GROWING. Returns 0 when data are flowing (or nothing
        /// is being recorded), otherwise the number of seconds since the last sample arrived.
        /// </summary>
        private double WatchRecordingStall()
        {
            // Called on every preview tick. The sample count is the larger of the ECG and PPG
            // recorder counts, so data arriving on either channel counts as growth. Example: if
            // growth was last seen at t=0, ticks at 1.9 s return 0, a tick at 2.3 s returns 2.3
            // and beeps, and the next beep comes at 4.8 s or later.
            var rec = BTDevice.recordECG; var rec2 = BTDevice.recordPPG;
            // Resetting the last count to -1 makes the first tick of the next recording count as
            // growth, so the clock restarts instead of carrying over an old timestamp.
            if (!BTDevice.IsRecording || rec == null) { stallLastCount = -1; stallActive = false; return 0; }

            int count = Math.Max(rec.Recording.Count, rec2?.Recording.Count ?? 0);
            var now = DateTime.Now;
            // Any change counts, including a drop to zero when fresh recorders replace old ones at
            // the start of a segment.
            if (count != stallLastCount)
            {
                if (stallActive) Log($"Dropout alarm: data are back after {(now - stallLastGrowth).TotalSeconds:F1} s.");
                stallLastCount = count; stallLastGrowth = now; stallActive = false;
                return 0;
            }

            double age = (now - stallLastGrowth).TotalSeconds;
            // Gaps shorter than 2 s are tolerated silently so normal delivery jitter does not
            // raise the alarm.
            if (age < 2.0) return 0;
            if (!stallActive) { stallActive = true; Log($"Dropout alarm: no samples for {age:F1} s while recording (samples so far: {count})."); }

            // HARD audible alarm, independent of the app's TTS toggle.
            // Two frequencies read as a FAULT; the system sound is only the fallback.
            if ((now - stallLastBeep).TotalSeconds >= 2.5)
            {
                stallLastBeep = now;
                // The tones run on a pool thread so that the blocking Console.Beep calls do not
                // freeze the UI timer; if beeping throws, the system exclamation sound is played
                // instead.
                Task.Run(() =>
                {
                    try { Console.Beep(1400, 180); Console.Beep(1000, 260); }
                    catch { try { System.Media.SystemSounds.Exclamation.Play(); } catch { } }
                });
            }
            return age;
        }

        /// <summary>
        /// Starts the ECG/PPG stream with the current placement and replaces the preview timer. If
        /// neither the device nor a connected BLE ECG device is available, it collapses the control
        /// and explains why instead.
        /// </summary>
        private void btnContinue_Click(object sender, RoutedEventArgs e)
        {
            Log("btnContinue_Click called.");
            try
            {
                Log($"btnContinue_Click: BTDevice.IsReady: {BTDevice.IsReady}, PolarConnected: {this.PolarConnected}");

                if (BTDevice.IsReady || PolarConnected)
                {
                    Log("btnContinue_Click: Conditions met, starting stream and preview.");
                    BTDevice.Stream_Start_ECG_PPG(placement);
                    previewStart = DateTime.Now;
                    Log($"btnContinue_Click: Stream started. previewStart: {previewStart:HH:mm:ss.fff}, placement: {placement}");

                    // A previous preview timer is stopped before it is replaced, so two timers
                    // never drive Dt_Tick at the same time.
                    if (dt != null) { Log("btnContinue_Click: Stopping existing DispatcherTimer dt."); dt.Stop(); }
                    dt = new DispatcherTimer();
                    // The preview refreshes every 20 ms on machines with more than four logical
                    // processors and every 500 ms otherwise; noConnCnt counts these ticks, so its
                    // limit of 5000 lasts about 100 s at the fast rate.
                    dt.Interval = TimeSpan.FromMilliseconds(Environment.ProcessorCount > 4 ? 20 : 500);
                    Log($"btnContinue_Click: Initializing DispatcherTimer dt with interval {dt.Interval.TotalMilliseconds}ms.");
                    dt.Tick += Dt_Tick;
                    dt.Start();
                    Log("btnContinue_Click: DispatcherTimer dt started.");

                    gridIntro.Visibility = Visibility.Collapsed; gridWarmup.Visibility = Visibility.Visible;
                    Log("btnContinue_Click: UI updated for warmup.");
                }
                else
                {
                    Visibility = Visibility.Collapsed;
                    Log("btnContinue_Click: Conditions not met (BTDevice not ready and Polar not connected). Visibility collapsed.");
                    MessageBox.Show("Měření nelze zahájit: přístroj BodyTest není připojen (spojení se právě přerušilo). " +
                                    "Počkejte, až bude dole ve stavovém řádku „Připojeno“, a spusťte měření znovu.",
                                    "Chyba spojení", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                Log("btnContinue_Click: Exception: " + ex.Message);
                Errors.Log("Chyba při spouštění HRV " + ex.Message, ex, true);
                return;
            }
        }
        



        /// <summary>
        /// Preview loop. It shows the dropout or poor-connection banner, counts poor-connection
        /// ticks during recording, locks and labels the start button while idle, pushes the preview
        /// buffers into the plot and then updates NoSignal and PoorSignal for the next tick.
        /// </summary>
        private void Dt_Tick(object? sender, EventArgs e)
        {
            if ((DateTime.Now.Millisecond / dt.Interval.TotalMilliseconds) % 20 == 0)
            {
                Log($"Dt_Tick: IsRecording: {IsRecording}, NoSignal: {NoSignal}, PoorSignal: {PoorSignal}, BTDevice.HasPoorConnection: {BTDevice.HasPoorConnection}, BTDevice.HasECGsignal: {BTDevice.HasECGsignal}, BTDevice.HasPPGsignal: {BTDevice.HasPPGsignal}");
            }

            try
            {
                // True link loss: the device normally STOPS sending, so HasPoorConnection would stay false.
                // Watch that the data actually GROW.
                double silentOld = WatchRecordingStall();
                // A stalled recording takes priority over the poor-connection text; that text is
                // shown only when no BLE ECG device object exists.
                if (silentOld > 0)
                {
                    txtNoConnection.Text = $"Výpadek spojení — data se nenahrávají ({silentOld:F0} s)";
                    txtNoConnection.FontSize = 34;
                    txtNoConnection.Visibility = Visibility.Visible;
                }
                else if (BTDevice.HasPoorConnection && BTDevice.bleEcgDevice == null)
                {
                    txtNoConnection.Text = "Špatné spojení!";
                    txtNoConnection.FontSize = 50;
                    txtNoConnection.Visibility = Visibility.Visible;
                }
                else
                {
                    txtNoConnection.Visibility = Visibility.Hidden;
                }

                if (IsRecording && BTDevice.HasPoorConnection)
                    noConnCnt++;

                if (IsRecording == false)
                {
                    // During the first 10 s of preview the button shows a countdown and stays
                    // disabled. Example: at 3.4 s it shows 11 − 3.4 = 7.6, formatted as "8".
                    if (DateTime.Now - previewStart > TimeSpan.FromSeconds(10))
                    {
                        if (ortPhase <= 1 && analysisTag == "ORT")
                        {
                            btnContinue2.Content = "Spustit měření";
                        }
                        else if (ortPhase > 1 && analysisTag == "ORT")
                        {
                            btnContinue2.Content = "Pokračovat";
                        }
                        else
                        {
                            btnContinue2.Content = "Spustit měření";
                        }
                        btnContinue2.IsEnabled = true;

                        // Live signal-quality watchdog (continuous QC before the ECG-based tests start).
                        bool recNow = BTDevice.IsRecording;
                        // The live ECG check applies only to ECG placements, only before recording
                        // and not to ORT phases 2 and 3, so a later ORT phase can continue without
                        // passing it again.
                        bool phaseEvalNow = placement != HRVPlacement.PPG && !(analysisTag == "ORT" && ortPhase > 1) && !recNow;
                        if (phaseEvalNow) EvaluateLiveQuality();

                        // No signal at all takes priority over poor quality; outside the ECG
                        // check, only NoSignal can lock the button.
                        if (NoSignal)
                        {
                            btnContinue2.Content = "Žádný signál";
                            btnContinue2.IsEnabled = false;
                            txtNoSignal.Text = "Žádný signál!";
                            txtNoSignal.Visibility = Visibility.Visible;
                        }
                        else if (phaseEvalNow && !liveOk)
                        {
                            btnContinue2.Content = "Nekvalitní signál";
                            btnContinue2.IsEnabled = false;
                            txtNoSignal.Text = "Nekvalitní signál: " + liveReason;
                            txtNoSignal.Visibility = Visibility.Visible;
                        }
                        else
                        {
                            txtNoSignal.Visibility = Visibility.Collapsed;
                        }

                    }
                    else
                    {
                        btnContinue2.Content = ((11 - (DateTime.Now - previewStart).TotalSeconds).ToString("0"));
                        btnContinue2.IsEnabled = false;
                    }
                }

                seriesECG.ItemsSource = BTDevice.GetECGPreview(placement);
                // A channel is hidden and its points are cleared only when its signal flag is
                // false, so stale samples are not drawn.
                if (BTDevice.HasECGsignal != false) seriesECG.Visibility = Visibility.Visible; else
                {
                    seriesECG.ItemsSource = null;
                    seriesECG.Visibility = Visibility.Collapsed;
                }

                seriesPPG.ItemsSource = BTDevice.GetPPGPreview(placement);
                if (BTDevice.HasPPGsignal != false) seriesPPG.Visibility = Visibility.Visible; else
                {
                    seriesPPG.ItemsSource = null;
                    seriesPPG.Visibility = Visibility.Collapsed;
                }


                NoSignal = !(BTDevice.HasPPGsignal || BTDevice.HasECGsignal);
                PoorSignal = BTDevice.HasPoorConnection;
                plot_ECG_PPG.InvalidatePlot(true);
            }
            catch (Exception ex)
            {
                Log("Dt_Tick: Exception: " + ex.Message);
                Errors.Log("Chyba při náhledu HRV signálu " + ex.Message, ex, true);
                return;
            }
        }

        /// <summary>
        /// Hides the control without stopping timers or the stream; the full teardown is in EndHRV.
        /// </summary>
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Log("btnCancel_Click called. Visibility collapsed.");
            Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Common teardown for cancel and for the end of a save: it resets the measurement state,
        /// drops unsaved ORT phases, stops both timers and the stream, and hides the control. It
        /// does not clear the Ewing panel's list.
        /// </summary>
        void EndHRV()
        {
            Log($"EndHRV called. Current state before reset: IsRecording: {IsRecording}, ortPhase: {ortPhase}, analysisTag: {analysisTag}, placement: {placement}");
            ortPhase = 1;
            noConnCnt = 0;
            IsRecording = false;
            NoSignal = true;
            PoorSignal = false;
            ortodata = new List<BTRawData>();
            Log($"EndHRV: State reset. ortPhase: {ortPhase}");


            if (dt != null && dt.IsEnabled)
            {
                Log("EndHRV: Stopping DispatcherTimer dt.");
                dt.Stop();
            }
            if (dt2 != null && dt2.IsEnabled)
            {
                Log("EndHRV: Stopping DispatcherTimer dt2.");
                dt2.Stop();
            }
            IsRecording = false;
            BTDevice.IsRecording = false;
            Log("EndHRV: IsRecording and BTDevice.IsRecording set to false.");

            BTDevice.StopStreamingData();
            Log("EndHRV: BTDevice.StopStreamingData called.");

            Visibility = Visibility.Collapsed;
            Log("EndHRV: Visibility collapsed. EndHRV finished.");
        }

        /// <summary>
        /// Cancels the whole measurement. If finished Ewing segments, finished ORT phases or a
        /// running recording would be lost, the operator must confirm; the dialog defaults to "No",
        /// and refusing leaves everything running.
        /// </summary>
        private void btnCancel2_Click(object sender, RoutedEventArgs e)
        {
            Log("btnCancel2_Click called.");

            // ewingPanel.data / ortodata are WORKING COPIES that are only saved by SaveAndCloseAsync.
            // Whenever this click would throw something away, the operator is asked first.
            int unsavedEwing = ewingPanel.data?.Count ?? 0;
            int unsavedOrt = ortodata?.Count ?? 0;
            bool capturing = IsRecording || BTDevice.IsRecording;
            if (unsavedEwing > 0 || unsavedOrt > 0 || capturing)
            {
                // When both kinds of data exist, the Ewing message is chosen, because that data
                // can still be saved from its own button.
                string what = unsavedEwing > 0
                    ? $"Dokončené části Ewingova testu ({unsavedEwing}) nejsou uložené."
                    : unsavedOrt > 0
                        ? $"Dokončené fáze měření ({unsavedOrt}) nejsou uložené."
                        : "Právě probíhá záznam.";
                string hint = unsavedEwing > 0
                    ? "\n\n(Uložit je lze tlačítkem „Uložit a zavřít“ vlevo.)"
                    : "";
                var rq = MessageBox.Show(
                    what + " Zavřít měření BEZ ULOŽENÍ? Naměřená data budou zahozena." + hint,
                    "Zrušit měření", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
                if (rq != MessageBoxResult.Yes)
                {
                    Log("btnCancel2_Click: cancel refused by the operator, measurement continues.");
                    return; // nothing is torn down — the operator stays in the middle of the test with their data intact
                }
                Log($"btnCancel2_Click: operator confirmed discarding unsaved data (ewing {unsavedEwing}, ort {unsavedOrt}, recording {capturing}).");
            }

            Log("btnCancel2_Click: Calling EndHRV.");
            EndHRV();
            Log("btnCancel2_Click: Calling ewingPanel.Terminate.");
            ewingPanel.Terminate();
            Log("btnCancel2_Click finished.");
        }

        /// <summary>
        /// These Checked handlers can be raised while the XAML is still loading, before later named
        /// elements are assigned, which is why the UI changes are guarded by null checks.
        /// </summary>
        private void rbHRV3_Checked(object sender, RoutedEventArgs e)
        {
            Log($"rbHRV3_Checked. Current analysisTag: {analysisTag}, length: {length}, ortPhase: {ortPhase}");
            if (txtCountdown != null) { txtCountdown.Text = ("180"); }
            // Sets a 180 s single-recording test with tag "B5"; ortPhase is left as it was.
            length = TimeSpan.FromSeconds(180);
            analysisTag = "B5";
            Log($"rbHRV3_Checked: New analysisTag: {analysisTag}, length: {length.TotalSeconds}s. ortPhase remains: {ortPhase}");
            if (gridCounter != null)
            {
                gridCounter.Visibility = Visibility.Visible;
                ewingPanel.Visibility = Visibility.Collapsed;
                btnContinue2.Visibility = Visibility.Visible;
                Log("rbHRV3_Checked: UI updated for HRV3.");
            }
        }

        private void rbOrto_Checked(object sender, RoutedEventArgs e)
        {
            Log($"rbOrto_Checked. Current analysisTag: {analysisTag}, length: {length}, ortPhase: {ortPhase}");
            if (txtCountdown != null) txtCountdown.Text = "vleže: " + (TimeSpan.FromSeconds(300).TotalSeconds.ToString("0"));
            // ORT uses 300 s for each of its three phases; the countdown text names the first,
            // lying phase.
            length = TimeSpan.FromSeconds(300);
            analysisTag = "ORT";
            Log($"rbOrto_Checked: New analysisTag: {analysisTag}, length: {length.TotalSeconds}s. ortPhase remains: {ortPhase}");

            if (gridCounter != null)
            {
                btnContinue2.Visibility = Visibility.Visible;
                gridCounter.Visibility = Visibility.Visible;
                ewingPanel.Visibility = Visibility.Collapsed;
                Log("rbOrto_Checked: UI updated for ORT.");
            }
        }

        /// <summary>
        /// Ewing mode hides the counter and the start button, because the Ewing panel runs its own
        /// segments and reports back through EndAction.
        /// </summary>
        private void rbEw_Checked(object sender, RoutedEventArgs e)
        {
            Log($"rbEw_Checked. Current analysisTag: {analysisTag}, ortPhase: {ortPhase}");
            analysisTag = "EW";
            Log($"rbEw_Checked: New analysisTag: {analysisTag}. ortPhase remains: {ortPhase}");

            if (gridCounter != null)
            {
                btnContinue2.Visibility = Visibility.Collapsed;
                gridCounter.Visibility = Visibility.Collapsed;
                ewingPanel.Visibility = Visibility.Visible;
                Log("rbEw_Checked: UI updated for Ewing.");
            }
        }

        /// <summary>
        /// Toggles recording. Starting installs fresh recorders and a new one-second timer without
        /// changing ortPhase, so it also continues the next ORT phase. Stopping by hand abandons
        /// the test: it resets ortPhase to 1 and discards the ORT phases collected so far.
        /// </summary>
        private void btnContinue2_Click(object sender, RoutedEventArgs e)
        {
            Log($"btnContinue2_Click called. Current IsRecording: {IsRecording}, analysisTag: {analysisTag}, ortPhase: {ortPhase}");
            if (IsRecording) // Currently recording, so we need to stop it.
            {
                Log("btnContinue2_Click: Stopping measurement (IsRecording was true).");
                IsRecording = false;
                BTDevice.IsRecording = false; // Also update BTDevice's IsRecording state
                btnContinue2.Content = "Spustit měření";
                txtCountdownTitle.Text = "Délka měření (sekundy)";
                btnContinue2.Style = TryFindResource("MaterialDesignRaisedButton") as Style;
                int oldPhase = ortPhase;
                ortPhase = 1;
                ortodata = new List<BTRawData>();
                Log($"btnContinue2_Click (stop): ortPhase was {oldPhase}, RESET to {ortPhase}.");

                if (analysisTag == "ORT")
                {
                    string phaseText = (ortPhase == 1) ? "vleže" : (ortPhase == 2 ? "vleže" : "vleže");
                    txtCountdown.Text = phaseText + ": " + (length.TotalSeconds.ToString("0"));
                    Log($"btnContinue2_Click (stop): ORT mode, countdown text set for phase {ortPhase}.");
                }
                else
                {
                    txtCountdown.Text = (length.TotalSeconds.ToString("0"));
                }

                if (dt2 != null) dt2.Stop();
                Log("btnContinue2_Click (stop): DispatcherTimer dt2 stopped.");
            }
            else // Started to record.
            {
                Log("btnContinue2_Click: Starting measurement (IsRecording was false).");
                IsRecording = true;
                // New recorders are installed before the recording flag is raised, so the
                // segment's RecordingTime and sample count begin from an empty recorder.
                BTDevice.recordECG = new StreamRecorder();
                BTDevice.recordPPG = new StreamRecorder();
                BTDevice.IsRecording = true; // Sync with BTDevice's IsRecording state
                btnContinue2.Content = "Ukončit měření";
                txtCountdownTitle.Text = "Probíhá měření";
                btnContinue2.Style = TryFindResource("MaterialDesignRaisedAccentButton") as Style;
                noConnCnt = 0;
                Log($"btnContinue2_Click (start): IsRecording set. analysisTag: {analysisTag}, ortPhase: {ortPhase}, length: {length.TotalSeconds}s.");

                if (dt2 != null) { Log("btnContinue2_Click (start): Stopping existing DispatcherTimer dt2 before creating new one."); dt2.Stop(); }

                string? selectedModeTag = null;
                // The checked radio button's Tag is read only for the log; analysisTag, set by the
                // Checked handlers, is what drives the flow.
                foreach (var child in stackHRVoptions.Children.OfType<RadioButton>())
                {
                    if (child.IsChecked == true)
                    {
                        selectedModeTag = child.Tag as string;
                    }
                }
                Log($"btnContinue2_Click (start): Selected mode from RadioButton Tag: {selectedModeTag ?? "null"} (corresponds to analysisTag: {analysisTag})");

                dt2 = new DispatcherTimer();
                dt2.Interval = TimeSpan.FromSeconds(1);
                dt2.Tick += Dt2_Tick;
                dt2.Start();
                Log("btnContinue2_Click (start): DispatcherTimer dt2 started for measurement.");
            }
        }

        /// <summary>
        /// Runs once a second while a segment is timed. It updates the countdown, aborts on a long
        /// poor connection, and when the recorder time passes length it either stores an ORT phase
        /// and waits for "continue" or saves and closes. As an async void handler, its exceptions
        /// are caught here and only logged.
        /// </summary>
        private async void Dt2_Tick(object? sender, EventArgs e)
        {
            try
            {
                string phaseText;
                switch (ortPhase)
                {
                    case 1: phaseText = "vleže"; break; 
                    case 2: phaseText = "vestoje"; break;
                    case 3: phaseText = "vleže"; break; 
                    default: phaseText = $"neznámá fáze {ortPhase}"; break;
                }

                if (IsRecording)
                {
                    if (BTDevice.recordECG == null)
                    {
                        Log("Dt2_Tick: BTDevice.recordECG is null while IsRecording is true. This is unexpected. Stopping dt2.");
                        if (dt2 != null) { dt2.Stop(); }
                        IsRecording = false;
                        Errors.Log("Dt2_Tick: BTDevice.recordECG was null during recording.", new NullReferenceException("BTDevice.recordECG"), true);
                        return;
                    }

                    // The countdown is derived from the recorder's own time rather than from tick
                    // counts, so late ticks do not shift it. Example: length 300 s and recTime
                    // 287.4 s give 12.6, shown as "13".
                    TimeSpan recTime = BTDevice.recordECG.RecordingTime;

                    if (analysisTag == "ORT")
                    {
                        txtCountdown.Text = phaseText + ": " + ((length - recTime).TotalSeconds.ToString("0"));
                    }
                    else
                    {
                        txtCountdown.Text = ((length - recTime).TotalSeconds.ToString("0"));
                    }


                    // Calling the click handler while recording takes the manual-stop path, which
                    // also discards any earlier ORT phases.
                    if (noConnCnt > 5000)
                    {
                        Log($"Dt2_Tick: noConnCnt ({noConnCnt}) exceeded threshold. Stopping measurement due to poor connection.");
                        btnContinue2_Click(this, null);
                        MessageBox.Show("Měření bylo ukončeno po detekci velmi špatného Bluetooth spojení. Upravte polohu Bluetooh adaptéru a přístroje.", "Chyba", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    // The comparison is strictly greater, so a segment ends on the first tick
                    // after the full length has been recorded.
                    if (recTime > length)
                    {
                        Log($"Dt2_Tick: RecordingTime ({recTime.TotalSeconds}s) > length ({length.TotalSeconds}s). Segment finished.");
                        Log($"Dt2_Tick (Segment End): analysisTag: {analysisTag}, current ortPhase: {ortPhase}");

                        // The timer is stopped before the awaited save, so no later tick can
                        // finish the same segment twice.
                        if (dt2 != null) { dt2.Stop(); }

                        Log("Dt2_Tick (Segment End): dt2 stopped.");
                        txtCountdown.Text = "0";
                        IsRecording = false;
                        BTDevice.IsRecording = false;
                        Log("Dt2_Tick (Segment End): IsRecording and BTDevice.IsRecording set to false.");

                        if (analysisTag == "ORT")
                        {
                            Log($"Dt2_Tick (ORT Segment End): ortPhase: {ortPhase}. Adding data to ortodata.");
                            
                            // The current recorders are stored in the phase list here; the next
                            // start replaces BTDevice's recorders with new instances instead of
                            // reusing them.
                            ortodata.Add(new BTRawData(BTDevice.recordECG, BTDevice.recordPPG, analysisTag) { Placement = placement });
                            if (ortPhase == 1|| ortPhase == 2)
                            {
                                Log($"Dt2_Tick (ORT Segment End): Phase {ortPhase} finished. Speaking 'faze_dokoncena'.");
                                TTS.SpeakFaF("faze_dokoncena"); // "Phase finished."
                            }
                            

                            // After phase 3 the list holds three phases, lying, standing and lying
                            // again, and is saved as one measurement.
                            if (ortPhase == 3)
                            {
                                Log("Dt2_Tick (ORT Segment End): Phase 3 finished. This is the final ORT phase.");
                                await SaveAndCloseAsync(ortodata, "ORT");
                                Log("Dt2_Tick (ORT Phase 3 End): ORT test fully completed.");
                            }
                            else
                            {
                                int oldPhase = ortPhase;
                                // Phases 1 and 2 only advance the counter and relabel the button;
                                // the operator starts the next phase with btnContinue2, which
                                // records into fresh recorders.
                                ortPhase++;
                                Log($"Dt2_Tick (ORT Segment End): Not phase 3 (was {oldPhase}). Incremented ortPhase to {ortPhase}. Preparing for next segment.");
                                btnContinue2.Content = "Pokračovat";
                                btnContinue2.Style = TryFindResource("MaterialDesignRaisedButton") as Style;
                                txtCountdownTitle.Text = "Délka měření (sekundy)";

                                switch (ortPhase)
                                {
                                    case 1: phaseText = "vleže"; break; 
                                    case 2: phaseText = "vestoje"; break;
                                    case 3: phaseText = "vleže"; break; 
                                    default: phaseText = $"chybná fáze {ortPhase}"; break;
                                }
                                

                                string nextPhaseText = phaseText;
                                txtCountdown.Text = nextPhaseText + ": " + (length.TotalSeconds.ToString("0"));
                                Log($"Dt2_Tick (ORT Segment End): UI updated for next phase ({ortPhase} - {nextPhaseText}). Waiting for user to click 'Pokračovat'.");
                            }
                        }
                        else // For non-ORT tests
                        {
                            Log("Dt2_Tick (Non-ORT Segment End): analysisTag: " + analysisTag + ". Test finished.");
                            // Passing null makes SaveAndCloseAsync build one record from the
                            // current ECG and PPG recorders.
                            await SaveAndCloseAsync(null, analysisTag);
                            Log("Dt2_Tick (Non-ORT End): Test " + analysisTag + " completed.");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log("Dt2_Tick: Exception: " + ex.Message + "\nStackTrace: " + ex.StackTrace);
                Errors.Log("Chyba Dt2 " + ex.Message, ex, true);
                return;
            }
        }

        /// <summary>
        /// The hand cursor marks the placement rectangles as clickable; MouseLeave restores the
        /// default cursor.
        /// </summary>
        private void rectA_MouseEnter(object sender, MouseEventArgs e)
        {
            Mouse.OverrideCursor = Cursors.Hand;
            return;
        }

        private void rectA_MouseLeave(object sender, MouseEventArgs e)
        {
            Mouse.OverrideCursor = null;
            return;
        }

        /// <summary>
        /// Each placement rectangle sets the placement and makes itself fully opaque while the
        /// other two drop to 0.01 opacity, as a selection marker.
        /// </summary>
        private void rectA_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Log($"rectA_MouseDown: Placement changed to Chest. Old placement: {placement}");
            placement = HRVPlacement.Chest;
            rectA.Opacity = 1;
            rectB.Opacity = 0.01;
            rectC.Opacity = 0.01;
            return;
        }

        private void rectB_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Log($"rectB_MouseDown: Placement changed to Hands. Old placement: {placement}");
            placement = HRVPlacement.Hands;
            rectA.Opacity = 0.01;
            rectB.Opacity = 1;
            rectC.Opacity = 0.01;
            return;
        }

        private void rectC_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Log($"rectC_MouseDown: Placement changed to PPG. Old placement: {placement}");
            placement = HRVPlacement.PPG;
            rectA.Opacity = 0.01;
            rectB.Opacity = 0.01;
            rectC.Opacity = 1;
            return;
        }

        // --- Live signal-quality watchdog (ECG) -------------------------------------------------
        /// <summary>
        /// Reruns the objective ECG assessment in the background during the live preview and
        /// reports whether the signal is good enough for a HRV test (gates the start button).
        /// The preview buffer holds the scaled signal; it is multiplied by 2047 back to raw units
        /// before the analysis.
        /// </summary>
        private void EvaluateLiveQuality()
        {
            // The busy flag allows only one evaluation at a time, and the two time checks throttle
            // it to one start per 500 ms from 8.5 s after the stream started.
            if (liveBusy) return;
            if ((DateTime.Now - lastLiveEval).TotalMilliseconds < 500) return;          // re-evaluate every ~0.5 s
            if ((DateTime.Now - previewStart).TotalSeconds < 8.5) return;                // let Polar's ECG settle first
            liveBusy = true; lastLiveEval = DateTime.Now;

            // The buffer is copied and rescaled on the UI thread, so the background task works on
            // its own array.
            var src = BTDevice.previewECGraw.GetBuffer();                               // scaled preview buffer
            var raw = new double[src.Length];
            for (int i = 0; i < raw.Length; i++) raw[i] = src[i] * EcgAnalysis.MaxAdc;

            _ = Task.Run(() =>
            {
                var (ok, reason) = EcgAnalysis.LiveEvaluate(raw);
                // The result is applied through the dispatcher, so liveOk, liveFails, liveReason
                // and liveBusy are changed only on the UI thread that reads them. Example: after a
                // pass, three failures keep the button green and the fourth blocks it; the reason
                // text is updated on every result.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (ok) { liveOk = true; liveFails = 0; }                           // 1 good read -> immediate green
                    else if (++liveFails >= LiveFailsToBlock) { liveOk = false; }       // need 4 consecutive fails to block
                    liveReason = reason;
                    liveBusy = false;
                }));
            });
        }


        // --- Debug log ---

        /// <summary>
        /// Appends a message to the global debug log with a timestamp.
        /// </summary>
        /// <param name="message">The message to log.</param>
        private static void Log(string message)
        {
            // All instances append to one static builder that is never trimmed, so the log grows
            // for the life of the process.
            DebugLog.AppendLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} - {message}");
        }

        /// <summary>
        /// Sets up an event handler to save the debug log on Ctrl+Shift+D from the parent window.
        /// </summary>
        private void SetupDebugLogSaveShortcut()
        {
            // The handler is attached to the parent window on Loaded and removed on Unloaded,
            // because the window is not yet known when the constructor runs.
            this.Loaded += (s, e) =>
            {
                var window = Window.GetWindow(this);
                if (window != null)
                {
                    window.KeyDown += ParentWindow_KeyDown;
                    Log("Parent window KeyDown handler attached.");
                }
                else
                {
                    Log("Could not get parent window to attach KeyDown handler in Loaded event.");
                }
            };

            this.Unloaded += (s, e) =>
            {
                var window = Window.GetWindow(this);
                if (window != null)
                {
                    window.KeyDown -= ParentWindow_KeyDown;
                    Log("Parent window KeyDown handler detached.");
                }
            };
        }

        /// <summary>
        /// Handles key presses on the parent window to check for the debug log save shortcut.
        /// </summary>
        private void ParentWindow_KeyDown(object sender, KeyEventArgs e)
        {
            // Every key press on the parent window is logged, not only the shortcut.
            Log($"ParentWindow_KeyDown: Key={e.Key}, Modifiers={Keyboard.Modifiers}");
            if (Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift) && e.Key == Key.D)
            {
                Log("Ctrl+Shift+D pressed. Attempting to save log.");
                SaveDebugLog();
                e.Handled = true; // Mark the event as handled to prevent further processing
            }
        }

        /// <summary>
        /// Shows a save file dialog and saves the debug log to the chosen file.
        /// </summary>
        private static void SaveDebugLog()
        {
            // The suggested file name carries the current timestamp, so repeated saves do not
            // overwrite each other by default.
            var saveFileDialog = new SaveFileDialog
            {
                Filter = "Log files (*.txt)|*.txt|All files (*.*)|*.*",
                Title = "Save HRV Acquisition Log",
                FileName = $"HrvAcquisitionLog_{DateTime.Now:yyyyMMdd_HHmmss}.txt"
            };

            if (saveFileDialog.ShowDialog() == true)
            {
                try
                {
                    // The whole log is written in one call; a failure is logged and shown, and the
                    // in-memory log stays as it is.
                    File.WriteAllText(saveFileDialog.FileName, DebugLog.ToString());
                    Log("Log saved to " + saveFileDialog.FileName);
                    MessageBox.Show("Log saved to " + saveFileDialog.FileName, "Log Saved", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    Log("Error saving log: " + ex.Message);
                    MessageBox.Show("Error saving log: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            else
            {
                Log("Save log dialog cancelled.");
            }
        }
    }
}
