/*
 * Runs a device check against a test fixture and shows it on three pages (setup, run and result),
 * switching between them by making one of three grids visible. On setup the user picks a fixture
 * kind, a mode and a run count, while a one-second timer refreshes the device status. RunTestAsync
 * loops measurements through DeviceTestRunner, evaluates each with DeviceTestEvaluator and stores
 * it in a DeviceTestSession. ApplyRun then pushes each run to the live table, the body figure, the
 * event list and the deviation chart. When the loop ends, the session is finished, autosaved as
 * JSON and shown on the result page with statistics, a chart and findings. The replay entry points
 * send a stored session through the same page code, and the fields _fixture, _session and _replay
 * are shared by all pages.
 */
using System.Windows.Controls;
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using OxyPlot.Annotations;
using JalneLor.Device;
using JalneLor.Analysis.DeviceTest;
using JalneLor.ReportsV2;
using FontWeights = System.Windows.FontWeights;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using VerticalAlignment = System.Windows.VerticalAlignment;

namespace JalneLor.Components.DeviceTest;

public partial class DeviceTestPanel : UserControl
{
    /// <summary>
    /// Raised only from btnClose_Click with empty arguments; the panel takes no other step to close
    /// itself.
    /// </summary>
    public event EventHandler CloseRequested;

    /// <summary>
    /// Every number shown is formatted with this culture, so decimals appear with a comma, e.g.
    /// 12.5 shows as "12,5".
    /// </summary>
    private static readonly System.Globalization.CultureInfo Cz = System.Globalization.CultureInfo.GetCultureInfo("cs-CZ");
    /// <summary>
    /// Fills for the body figure and the status dots, picked by severity in BrushFor; FigNone marks
    /// a cell or segment with no data yet.
    /// </summary>
    private static readonly Brush FigOk = new SolidColorBrush(Color.FromRgb(0x66, 0xBB, 0x6A));
    private static readonly Brush FigWarn = new SolidColorBrush(Color.FromRgb(0xFF, 0xA7, 0x26));
    private static readonly Brush FigErr = new SolidColorBrush(Color.FromRgb(0xEF, 0x53, 0x50));
    private static readonly Brush FigNone = new SolidColorBrush(Color.FromRgb(0xBD, 0xBD, 0xBD));
    /// <summary>
    /// Text colours for deviation values and the device status line.
    /// </summary>
    private static readonly Brush TxtOk = new SolidColorBrush(Color.FromRgb(0x2E, 0x7D, 0x32));
    private static readonly Brush TxtWarn = new SolidColorBrush(Color.FromRgb(0xEF, 0x6C, 0x00));
    private static readonly Brush TxtErr = new SolidColorBrush(Color.FromRgb(0xD3, 0x2F, 0x2F));
    /// <summary>
    /// Border colours that mark which choice card is selected.
    /// </summary>
    private static readonly Brush Selected = new SolidColorBrush(Color.FromRgb(0x43, 0xA0, 0x47));
    private static readonly Brush Unselected = new SolidColorBrush(Color.FromRgb(0xE0, 0xE0, 0xE0));

    /// <summary>
    /// Series colours indexed by a segment's position in DeviceTestFixture.Segments, so this array
    /// needs at least as many entries as there are segments; it holds seven.
    /// </summary>
    private static readonly OxyColor[] Palette = {
        OxyColor.FromRgb(0xFB, 0x8C, 0x00), OxyColor.FromRgb(0xE6, 0x51, 0x00),
        OxyColor.FromRgb(0x42, 0xA5, 0xF5), OxyColor.FromRgb(0x15, 0x65, 0xC0),
        OxyColor.FromRgb(0xC6, 0x28, 0x28), OxyColor.FromRgb(0x66, 0xBB, 0x6A), OxyColor.FromRgb(0x2E, 0x7D, 0x32) };

    /// <summary>
    /// Set by ShowSetupPage and ReplayRunning; while true, device polling is not started and
    /// findings are not appended to the session's Events list.
    /// </summary>
    private bool _replay;                       // zobrazení uloženého testu → nejde o spuštění
    /// <summary>
    /// Sets how far the x-axis left edge trails the newest run in ApplyRun.
    /// </summary>
    private const int ChartWindow = 40;         // posledních N měření v grafu
    /// <summary>
    /// Both stay null until a card is clicked, and Start stays disabled until both have a value.
    /// </summary>
    private DeviceTestFixtureKind? _fixtureKind;
    private DeviceTestMode? _mode;

    /// <summary>
    /// Loaded from ReferenceFolder for a live test, or built in for replay and results; it supplies
    /// the Reference column and the tolerance that FitY scales from.
    /// </summary>
    private DeviceTestFixture _fixture;
    private DeviceTestSession _session;
    /// <summary>
    /// A new source is created for each test; btnStop_Click and Shutdown cancel it.
    /// </summary>
    private CancellationTokenSource _cts;
    /// <summary>
    /// Blocks a second start while the measurement loop runs, and is exposed through IsRunning.
    /// </summary>
    private bool _running;
    /// <summary>
    /// Polls the device once a second, but only while a live setup page is shown.
    /// </summary>
    private readonly DispatcherTimer _deviceTimer = new() { Interval = TimeSpan.FromSeconds(1) };

    // běh – tabulka naměřených hodnot
    private readonly Dictionary<(string seg, int freq), (TextBlock z, TextBlock dev, TextBlock pa, Ellipse fig)> _live = new();
    /// <summary>
    /// Bound to lstEvents, with the newest entry first; AddEvent caps it at 400 entries.
    /// </summary>
    private readonly ObservableCollection<string> _events = new();

    // běh – grafy
    private PlotModel _runPlot;
    /// <summary>
    /// Rebuilt for each run page; ApplyRun adds one 50 kHz point per successful run to each
    /// segment's series.
    /// </summary>
    private readonly Dictionary<string, LineSeries> _runSeries = new();   // segment → série (odchylka v %)
    private readonly Dictionary<(string, int), TextBlock> _liveRef = new();   // živá tab.: sloupec Reference

    /// <summary>
    /// Wires the event list and the polling timer and builds the live table once; later runs reset
    /// and reuse its cells rather than rebuilding them.
    /// </summary>
    public DeviceTestPanel()
    {
        InitializeComponent();
        lstEvents.ItemsSource = _events;
        _deviceTimer.Tick += (_, _) => RefreshDeviceStatus();
        BuildLiveTable();
        // Polling starts on load only for a live setup page, not while a replay is shown or
        // another page is visible.
        Loaded += (_, _) => { if (!_replay && gridSetup.Visibility == Visibility.Visible) _deviceTimer.Start(); };
        // Stops polling when the control leaves the visual tree.
        Unloaded += (_, _) => _deviceTimer.Stop();
    }

    /// <summary>Složka s uloženými referencemi a výsledky testů.</summary>
    private static string ReferenceFolder
    {
        // If the application data folder cannot be resolved, falls back to a folder under the
        // roaming ApplicationData folder.
        get
        {
            try { return System.IO.Path.Combine(BTModel.AppDataFolder(), "devicetest"); }
            catch { return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JalneLor", "devicetest"); }
        }
    }

    /// <summary>Dovoluje uložit naměřeno jako novou referenci (jen v developer mode).</summary>
    private static bool DevMode
    {
        // Any exception from the developer check counts as "not a developer", which keeps the
        // reference button hidden.
        get
        {
            try
            {
                return BTModel.IsDeveloper();
            }
            catch { return false; }
        }
    }

    // ================================================================== NASTAVENÍ

    public void ShowSetupPage(DeviceTestRunner.DeviceInfo replayInfo = null)
    {
        // A non-null replayInfo means a saved test is being shown: its stored device info is
        // displayed and the live device is not polled.
        _replay = replayInfo != null;
        gridSetup.Visibility = Visibility.Visible;
        gridRun.Visibility = Visibility.Collapsed;
        gridResult.Visibility = Visibility.Collapsed;
        txtHeaderSub.Text = "";
        UpdateChoiceCards();
        if (_replay) { ShowDeviceInfo(replayInfo); }
        else { RefreshDeviceStatus(); _deviceTimer.Start(); }
    }

    /// <summary>
    /// Shows the disconnected state whenever the runner reports the device as not ready.
    /// </summary>
    private void RefreshDeviceStatus() => ShowDeviceInfo(DeviceTestRunner.DeviceReady ? DeviceTestRunner.Info() : null);

    /// <summary>
    /// Fills the device status line and recomputes whether Start can be pressed; a null info shows
    /// the disconnected state.
    /// </summary>
    private void ShowDeviceInfo(DeviceTestRunner.DeviceInfo info)
    {
        if (info == null)
        {
            iconDevice.Kind = MaterialDesignThemes.Wpf.PackIconKind.UsbOff;
            iconDevice.Foreground = TxtErr;
            txtDevice.Text = "Zařízení BodyTest není připojeno — zapněte ho a počkejte na spojení.";
        }
        else
        {
            iconDevice.Kind = MaterialDesignThemes.Wpf.PackIconKind.Usb;
            iconDevice.Foreground = TxtOk;
            txtDevice.Text = $"Připojeno ({info.Port})  ·  {info.Firmware}  ·  baterie {info.BatteryVolt.ToString("0.00", Cz)} V ({info.BatteryPct} %)  ·  SN {info.SerialNumber ?? "—"}";
        }
        // Start needs a connected device as well as both a fixture choice and a mode choice.
        btnStart.IsEnabled = info != null && _fixtureKind.HasValue && _mode.HasValue;
    }

    /// <summary>
    /// Highlights the chosen cards, updates the duration estimate and recomputes whether Start is
    /// enabled.
    /// </summary>
    private void UpdateChoiceCards()
    {
        cardR500.BorderBrush = _fixtureKind == DeviceTestFixtureKind.ResistorRig ? Selected : Unselected;
        cardSim.BorderBrush = _fixtureKind == DeviceTestFixtureKind.BodySimulator ? Selected : Unselected;
        cardSingle.BorderBrush = _mode == DeviceTestMode.Single ? Selected : Unselected;
        cardCont.BorderBrush = _mode == DeviceTestMode.Continuous ? Selected : Unselected;
        cardR500.Background = _fixtureKind == DeviceTestFixtureKind.ResistorRig ? new SolidColorBrush(Color.FromRgb(0xF1, 0xF8, 0xE9)) : Brushes.White;
        cardSim.Background = _fixtureKind == DeviceTestFixtureKind.BodySimulator ? new SolidColorBrush(Color.FromRgb(0xF1, 0xF8, 0xE9)) : Brushes.White;
        cardSingle.Background = _mode == DeviceTestMode.Single ? new SolidColorBrush(Color.FromRgb(0xF1, 0xF8, 0xE9)) : Brushes.White;
        cardCont.Background = _mode == DeviceTestMode.Continuous ? new SolidColorBrush(Color.FromRgb(0xF1, 0xF8, 0xE9)) : Brushes.White;
        // The estimate assumes about 4 s per measurement, e.g. 5 runs shows "≈ 20 s"; it is
        // updated in both modes.
        txtRunsEstimate.Text = $"≈ {PlannedRuns * 4} s";
        // In replay, Start can stay enabled only if it already was and both choices are set.
        btnStart.IsEnabled = btnStart.IsEnabled && _fixtureKind.HasValue && _mode.HasValue;
        // For a live test, the device's readiness is checked directly instead of relying on the
        // button's previous state.
        if (!_replay) btnStart.IsEnabled = DeviceTestRunner.DeviceReady && _fixtureKind.HasValue && _mode.HasValue;
    }

    /// <summary>
    /// Reads the count from the selected combo item's text; it falls back to 5 when nothing is
    /// selected or the text is not an integer.
    /// </summary>
    private int PlannedRuns => cbRuns.SelectedItem is System.Windows.Controls.ComboBoxItem it && int.TryParse(it.Content?.ToString(), out int n) ? n : 5;

    private void cardFixture_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Any Tag other than "rig", including a missing one, selects the body simulator.
        _fixtureKind = (sender as FrameworkElement)?.Tag?.ToString() == "rig" ? DeviceTestFixtureKind.ResistorRig : DeviceTestFixtureKind.BodySimulator;
        UpdateChoiceCards();
    }

    private void cardMode_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Any Tag other than "cont" selects single mode.
        _mode = (sender as FrameworkElement)?.Tag?.ToString() == "cont" ? DeviceTestMode.Continuous : DeviceTestMode.Single;
        UpdateChoiceCards();
    }

    /// <summary>
    /// Deferred to Background priority so the new selection is in place before PlannedRuns reads
    /// it; choosing a count also sets single mode if no mode was chosen yet.
    /// </summary>
    private void cbRuns_PreviewMouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        => Dispatcher.BeginInvoke(new Action(() => { _mode ??= DeviceTestMode.Single; UpdateChoiceCards(); }), System.Windows.Threading.DispatcherPriority.Background);

    private async void btnStart_Click(object sender, RoutedEventArgs e)
    {
        // Checks the choices and _running again, so a second click during a test does not start
        // another loop.
        if (_fixtureKind == null || _mode == null || _running) return;
        await RunTestAsync();
    }

    // ================================================================== MĚŘENÍ

    private async System.Threading.Tasks.Task RunTestAsync()
    {
        // Polling stops so the timer cannot change the device status or the Start button during
        // the test.
        _deviceTimer.Stop();
        // Loads the fixture from the same folder that receives the autosaves and the reference
        // overrides.
        _fixture = DeviceTestFixture.Load(_fixtureKind.Value, ReferenceFolder);
        var info = DeviceTestRunner.Info();
        // If the device disappeared after the click, shows the disconnected state and stays on the
        // setup page.
        if (info == null) { ShowDeviceInfo(null); return; }

        // Snapshots the setup and the device data for the report; PlannedRuns is 0 in continuous
        // mode, so only cancellation ends that loop.
        _session = new DeviceTestSession
        {
            FixtureKind = _fixture.Kind, FixtureName = _fixture.Name, ReferenceSource = _fixture.ReferenceSource, ReferenceProvisional = _fixture.Provisional,
            Mode = _mode.Value, PlannedRuns = _mode == DeviceTestMode.Single ? PlannedRuns : 0,
            Start = DateTime.Now, DeviceSN = info.SerialNumber, Firmware = info.Firmware, Software = Updater.Check.Version,
            BatteryVolt = info.BatteryVolt, BatteryPct = info.BatteryPct, Operator = txtOperator.Text?.Trim()
        };
        // The practice name is optional, so a failed settings lookup is ignored.
        try { _session.PracticeName = JalneLor.Model.DBSettings.GetKey("PNAME"); } catch { }

        PrepareRunPage(_session);
        _running = true;
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        int i = 0;
        try
        {
            // Single mode runs exactly PlannedRuns measurements unless stopped; continuous mode
            // runs until cancelled or until the connection is lost.
            while (!ct.IsCancellationRequested && (_session.Mode == DeviceTestMode.Continuous || i < _session.PlannedRuns))
            {
                i++;
                // t0 is both the run's timestamp and the start time for DurationSec.
                var t0 = DateTime.Now;
                txtRunTitle.Text = _session.Mode == DeviceTestMode.Single
                    ? $"Pevný test — měření {i} z {_session.PlannedRuns}" : $"Průběžný test — měření {i}";
                txtRunStatus.Text = "Spouštím měření…";
                pbRun.Value = 0;
                DeviceTestRun run;
                try
                {
                    // Progress<T> posts its callbacks to the context it was created on, here the
                    // UI thread; n is the number of segments received so far.
                    var progress = new Progress<int>(n => { pbRun.Value = n; txtRunStatus.Text = n == 0 ? "Měřím…" : $"Přijato {n} ze 7 segmentů"; });
                    var (points, tempC) = await DeviceTestRunner.MeasureAsync(ct, progress, 15);
                    run = DeviceTestEvaluator.Evaluate(_fixture, i, t0, tempC, points);
                }
                catch (OperationCanceledException) { break; }
                catch (DeviceTestException ex)
                {
                    // A device error becomes a failed run with Error severity, so it is counted
                    // and shown instead of ending the test; a cancellation breaks out without
                    // recording a run.
                    run = new DeviceTestRun { Index = i, Time = t0, Ok = false, Error = ex.Message, Severity = DeviceTestSeverity.Error, DurationSec = (DateTime.Now - t0).TotalSeconds };
                }
                _session.Runs.Add(run);
                ApplyRun(run);
                // A failed run while the device is no longer ready ends the test; other failures
                // just move on to the next measurement.
                if (!run.Ok && !DeviceTestRunner.DeviceReady)
                {
                    AddEvent($"{DateTime.Now:HH:mm:ss}  spojení se zařízením bylo ztraceno — test ukončen");
                    break;
                }
                // Pauses 1.5 s after a failure; the pause ignores the stop token, and the loop
                // condition checks for cancellation right after it.
                if (!run.Ok) { try { await System.Threading.Tasks.Task.Delay(1500, CancellationToken.None); } catch { } }
            }
        }
        finally { _running = false; DeviceTestRunner.Cleanup(); }

        // When stopped before any run finished, returns to setup and saves nothing.
        if (_session.Runs.Count == 0) { ShowSetupPage(); return; }
        // Finish must run before saving and showing results, because the result page reads the
        // session's statistics, verdict and summary.
        DeviceTestEvaluator.Finish(_session, _fixture, true);
        // An autosave failure is only logged, and the result page is still shown.
        try { _session.Save(System.IO.Path.Combine(ReferenceFolder, _session.BaseFileName + ".json")); } catch (Exception ex) { Errors.Log("DeviceTest autosave", ex); }
        ShowResultPage(_session);
    }

    /// <summary>
    /// Resets the run page for a new session; _fixture must already be set, because the Reference
    /// column and the plot read it.
    /// </summary>
    private void PrepareRunPage(DeviceTestSession s)
    {
        gridSetup.Visibility = Visibility.Collapsed;
        gridResult.Visibility = Visibility.Collapsed;
        gridRun.Visibility = Visibility.Visible;
        txtHeaderSub.Text = s.FixtureName;
        txtStopLabel.Text = s.Mode == DeviceTestMode.Single ? "Přerušit test" : "Zastavit test";
        _events.Clear();
        // Clears the values left from any earlier test before the new one starts.
        foreach (var kv in _live) { kv.Value.z.Text = "—"; kv.Value.dev.Text = ""; kv.Value.pa.Text = ""; kv.Value.fig.Fill = FigNone; }
        foreach (var kv in _live)
        {
            var p = _fixture.Get(kv.Key.seg, kv.Key.freq);
            // A pair with no fixture reference shows a dash in the Reference column.
            _liveRef[kv.Key].Text = p == null ? "—" : p.Z.ToString("0.0", Cz) + " Ω";
        }
        SetFigure(null);
        UpdateCounts(s);
        // A new plot model is created each time, which drops the series and failure markers of the
        // previous test.
        _runPlot = NewPlot(s, _fixture, forRunPage: true);
        _runSeries.Clear();
        // Series are keyed by segment name so ApplyRun can look them up with run.Point(segment,
        // 50000).
        for (int k = 0; k < DeviceTestFixture.Segments.Length; k++)
        {
            var ls = new LineSeries { Title = DeviceTestFixture.CzShort[DeviceTestFixture.Segments[k]], Color = Palette[k], StrokeThickness = 2, MarkerType = MarkerType.Circle, MarkerSize = 3, MarkerFill = Palette[k] };
            _runSeries[DeviceTestFixture.Segments[k]] = ls;
            _runPlot.Series.Add(ls);
        }
        plotRun.Model = _runPlot;
    }

    /// <summary>Zobrazí stránku běhu s prvními upTo měřeními uloženého testu.</summary>
    public void ReplayRunning(DeviceTestSession s, int upTo)
    {
        // Uses the built-in fixture rather than any saved override, and sets _replay so replayed
        // findings are not added to the session's Events again.
        _replay = true;
        _fixture = DeviceTestFixture.BuiltIn(s.FixtureKind);
        _session = s;
        _mode = s.Mode;
        _fixtureKind = s.FixtureKind;
        PrepareRunPage(s);
        // Swaps in a growing list so that UpdateCounts, called from ApplyRun, counts only the runs
        // replayed so far; the full list is put back at the end.
        var saved = s.Runs;
        s.Runs = new List<DeviceTestRun>();
        foreach (var run in saved.Take(upTo)) { s.Runs.Add(run); ApplyRun(run); }
        // Shows the next measurement as in progress, e.g. upTo = 3 shows "měření 4".
        txtRunTitle.Text = s.Mode == DeviceTestMode.Single ? $"Pevný test — měření {upTo + 1} z {s.PlannedRuns}" : $"Průběžný test — měření {upTo + 1}";
        // A fixed status text and a progress value of 4 depict a measurement midway.
        txtRunStatus.Text = "Přijato 4 ze 7 segmentů";
        pbRun.Value = 4;
        s.Runs = saved;
    }

    /// <summary>
    /// Applies one run to the table, the body figure, the event list, the counters and the chart;
    /// the live loop and the replay both use it.
    /// </summary>
    private void ApplyRun(DeviceTestRun run)
    {
        if (run.Ok)
        {
            foreach (var p in run.Points)
            {
                // Points for a segment and frequency pair that has no table row are skipped.
                if (!_live.TryGetValue((p.Segment, p.Frequency), out var cell)) continue;
                cell.z.Text = p.Z.ToString("0.0", Cz) + " Ω";
                // When the percentage deviation is NaN, the deviation is shown in ohms instead.
                cell.dev.Text = double.IsNaN(p.DevPct) ? DeviceTestEvaluator.Signed(p.DevOhm) + " Ω" : DeviceTestEvaluator.Signed(p.DevPct) + " %";
                cell.dev.Foreground = p.ZSeverity == DeviceTestSeverity.Error ? TxtErr : p.ZSeverity == DeviceTestSeverity.Warning ? TxtWarn : TxtOk;
                // Adding 0.0 after rounding turns a negative zero into a positive one, so -0.04
                // shows as "0,0" instead of "-0,0".
                cell.pa.Text = (Math.Round(p.Pa, 1) + 0.0).ToString("0.0", Cz) + "°";
                cell.pa.Foreground = p.PaSeverity == DeviceTestSeverity.Error ? TxtErr : p.PaSeverity == DeviceTestSeverity.Warning ? TxtWarn : new SolidColorBrush(Color.FromRgb(0x75, 0x75, 0x75));
                cell.fig.Fill = BrushFor(p.Severity);
            }
            // segmenty, které v tomto měření chybí
            foreach (var kv in _live.Where(kv => run.Point(kv.Key.seg, kv.Key.freq) == null))
            { kv.Value.z.Text = "chybí"; kv.Value.dev.Text = ""; kv.Value.pa.Text = ""; kv.Value.fig.Fill = FigErr; }
            // Colours each body segment by the severity the run reports for it.
            SetFigure(run);
            foreach (var f in run.Findings) AddEvent($"{run.Time:HH:mm:ss}  měření {run.Index}: {f}");
            // Findings go into the session log only during a live test; a replayed session already
            // holds them.
            if (_session != null && !_replay) foreach (var f in run.Findings) _session.Events.Add($"{run.Time:HH:mm:ss}  měření {run.Index}: {f}");
        }
        else
        {
            // A failed run has no points, so every cell is reset and marked red.
            foreach (var kv in _live) { kv.Value.z.Text = "—"; kv.Value.dev.Text = ""; kv.Value.pa.Text = ""; kv.Value.fig.Fill = FigErr; }
            SetFigure(null, allErr: true);
            AddEvent($"{run.Time:HH:mm:ss}  měření {run.Index}: selhalo — {run.Error}");
            if (_session != null && !_replay) _session.Events.Add($"{run.Time:HH:mm:ss}  měření {run.Index}: selhalo — {run.Error}");
        }
        // A successful run with findings reports how many there are instead of its duration.
        txtRunStatus.Text = run.Ok
            ? (run.Severity == DeviceTestSeverity.OK ? $"Měření {run.Index} v pořádku ({run.DurationSec:0.0} s)" : $"Měření {run.Index}: {run.Findings.Count} odchylek")
            : $"Měření {run.Index} selhalo";
        // UpdateCounts does nothing when _session is null.
        UpdateCounts(_session);

        // graf – odchylka v % při 50 kHz; selhané měření se vyznačí svislou čarou
        if (run.Ok)
        {
            // Only 50 kHz deviations are plotted; a point that is missing or NaN is simply not
            // added for that run index.
            foreach (var kv in _runSeries)
            {
                var p = run.Point(kv.Key, 50000);
                if (p != null && !double.IsNaN(p.DevPct)) kv.Value.Points.Add(new DataPoint(run.Index, p.DevPct));
            }
        }
        else _runPlot.Annotations.Add(new LineAnnotation { Type = LineAnnotationType.Vertical, X = run.Index, Color = OxyColor.FromRgb(211, 47, 47), StrokeThickness = 1.5 });

        // posuvné okno + vlastní škála (v %)
        var xa = (LinearAxis)_runPlot.Axes[0];
        // In single mode, max is the planned run count, or the current index if that is larger; in
        // continuous mode it is the current index.
        int max = Math.Max(_session?.Mode == DeviceTestMode.Single ? _session.PlannedRuns : 0, run.Index);
        // The left edge trails the newest run by ChartWindow, e.g. run 55 gives 15.5, so runs 16
        // to 55 are visible.
        xa.Minimum = Math.Max(0.5, run.Index - ChartWindow + 0.5);
        // In single mode the whole plan is visible from the start, e.g. 5 planned runs at run 2
        // gives a maximum of 5.5.
        xa.Maximum = Math.Max(max, Math.Min(run.Index, ChartWindow)) + 0.5;
        // Continuous mode shows at least 10 slots and then grows with the index, e.g. run 3 gives
        // 10.5 and run 55 gives 55.5.
        if (_session?.Mode == DeviceTestMode.Continuous) xa.Maximum = Math.Max(run.Index + 0.5, Math.Min(ChartWindow, 10) + 0.5);
        FitY(_runPlot);
        _runPlot.InvalidatePlot(true);
    }

    /// <summary>Osa y je souměrná kolem nuly a pokryje toleranci i všechny odchylky v grafu.</summary>
    private void FitY(PlotModel pm)
    {
        // Starts from the same ±1.3 × ErrPct range as NewPlot and widens it to the largest
        // absolute deviation on any series.
        double m = _fixture.ErrPct * 1.3;
        foreach (var ls in pm.Series.OfType<LineSeries>()) foreach (var p in ls.Points) m = Math.Max(m, Math.Abs(p.Y));
        var ya = (LinearAxis)pm.Axes[1];
        // Adds 15 % headroom, rounds up and caps at 110, e.g. ErrPct 3 gives 3.9, then 4.485, then
        // ±5 with steps of 1, while a 20 % point gives ±23 with steps of 10.
        double y = Math.Min(Math.Ceiling(m * 1.15), 110);
        ya.Minimum = -y; ya.Maximum = y;
        ya.MajorStep = y <= 6 ? 1 : y <= 16 ? 5 : y <= 40 ? 10 : 25;
        ya.MinorStep = ya.MajorStep;
    }

    /// <summary>
    /// Counts OK runs directly and takes the warning and error counts from the session; failed runs
    /// are added to the error count.
    /// </summary>
    private void UpdateCounts(DeviceTestSession s)
    {
        if (s == null) return;
        int ok = s.Runs.Count(r => r.Ok && r.Severity == DeviceTestSeverity.OK);
        txtCountOk.Text = $"{ok} OK";
        txtCountWarn.Text = $"{s.RunsWithWarning} varování";
        txtCountErr.Text = $"{s.RunsWithError + s.RunsFailed} chyb";
    }

    private void AddEvent(string text)
    {
        // The newest entry goes on top, and the oldest is dropped once there are more than 400.
        _events.Insert(0, text);
        if (_events.Count > 400) _events.RemoveAt(_events.Count - 1);
    }

    /// <summary>
    /// Any severity other than OK or Warning gets the error colour.
    /// </summary>
    private static Brush BrushFor(DeviceTestSeverity s) => s switch { DeviceTestSeverity.OK => FigOk, DeviceTestSeverity.Warning => FigWarn, _ => FigErr };

    /// <summary>Tělo v panelu běhu: barva každého segmentu podle jeho stavu; bez měření šedé, po selhání červené.</summary>
    private void SetFigure(DeviceTestRun run, bool allErr = false)
    {
        // With a run, each segment gets that run's severity; without one, segments are grey, or
        // red after a failed run.
        Brush For(string seg) => run != null ? BrushFor(run.SegmentSeverity(seg)) : (allErr ? FigErr : FigNone);
        // These segment names must match the keys that SegmentSeverity understands.
        figLArm.Fill = For("LeftArm"); figRArm.Fill = For("RightArm"); figLLeg.Fill = For("LeftLeg"); figRLeg.Fill = For("RightLeg"); figTrunk.Fill = For("Trunk");
        chipWbL.Background = For("WholeBodyL"); chipWbR.Background = For("WholeBodyR");
    }

    private void btnStop_Click(object sender, RoutedEventArgs e)
    {
        // Disabling the button and changing the status text give feedback until the running
        // measurement notices the cancellation.
        btnStop.IsEnabled = false;
        txtRunStatus.Text = "Zastavuji…";
        // The null check covers a click before any test has created a token source.
        _cts?.Cancel();
        // The button is re-enabled at Background priority, after the pending UI work has run.
        Dispatcher.BeginInvoke(new Action(() => btnStop.IsEnabled = true), System.Windows.Threading.DispatcherPriority.Background);
    }

    // tabulka živých hodnot (segment × frekvence; sloupec Reference = hodnota přípravku)
    private void BuildLiveTable()
    {
        // Builds a header row plus one row per segment and frequency, with seven fixed columns and
        // a star column that takes the remaining width.
        var g = gridLive;
        string[] hdr = { "Segment", "Frekvence", "Naměřeno", "Reference", "Odchylka", "Fázový úhel", "" };
        double[] w = { 150, 100, 130, 130, 110, 120, 40 };
        for (int c = 0; c < hdr.Length; c++) g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(w[c]) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(28) });
        // The first two header columns are left-aligned; the value columns are right-aligned to
        // match their cells.
        for (int c = 0; c < hdr.Length; c++) g.Children.Add(Cell(0, c, hdr[c], 13, true, c < 2 ? HorizontalAlignment.Left : HorizontalAlignment.Right, new SolidColorBrush(Color.FromRgb(0x75, 0x75, 0x75))));
        int row = 1;
        foreach (var seg in DeviceTestFixture.Segments)
        {
            for (int fi = 0; fi < DeviceTestFixture.Frequencies.Length; fi++)
            {
                int freq = DeviceTestFixture.Frequencies[fi];
                g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star), MinHeight = 22 });
                // The segment name appears only on the segment's first frequency row.
                if (fi == 0) g.Children.Add(Cell(row, 0, DeviceTestEvaluator.Cap(DeviceTestFixture.Cz[seg]), 15, true, HorizontalAlignment.Left, System.Windows.Media.Brushes.Black));
                g.Children.Add(Cell(row, 1, DeviceTestEvaluator.FreqLabel(freq), 14, false, HorizontalAlignment.Left, new SolidColorBrush(Color.FromRgb(0x61, 0x61, 0x61))));
                var tz = (TextBlock)Cell(row, 2, "—", 16, true, HorizontalAlignment.Right, System.Windows.Media.Brushes.Black);
                var tref = (TextBlock)Cell(row, 3, "", 14, false, HorizontalAlignment.Right, new SolidColorBrush(Color.FromRgb(0x61, 0x61, 0x61)));
                var tdev = (TextBlock)Cell(row, 4, "", 15, true, HorizontalAlignment.Right, TxtOk);
                var tpa = (TextBlock)Cell(row, 5, "", 14, false, HorizontalAlignment.Right, new SolidColorBrush(Color.FromRgb(0x75, 0x75, 0x75)));
                var el = new Ellipse { Width = 14, Height = 14, Fill = FigNone, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                Grid.SetRow(el, row); Grid.SetColumn(el, 6);
                g.Children.Add(tz); g.Children.Add(tref); g.Children.Add(tdev); g.Children.Add(tpa); g.Children.Add(el);
                // A separator goes under each segment's last frequency row, except after
                // WholeBodyR; the span of 8 covers every column.
                if (fi == DeviceTestFixture.Frequencies.Length - 1 && seg != "WholeBodyR")
                {
                    var line = new Border { BorderBrush = new SolidColorBrush(Color.FromRgb(0xEE, 0xEE, 0xEE)), BorderThickness = new Thickness(0, 0, 0, 1), VerticalAlignment = VerticalAlignment.Bottom };
                    Grid.SetRow(line, row); Grid.SetColumn(line, 0); Grid.SetColumnSpan(line, 8);
                    g.Children.Add(line);
                }
                // The cells are registered by (segment, frequency), the key that ApplyRun and
                // PrepareRunPage use to find them.
                _live[(seg, freq)] = (tz, tdev, tpa, el);
                _liveRef[(seg, freq)] = tref;
                row++;
            }
        }
    }

    /// <summary>
    /// Creates a styled TextBlock already placed in its grid row and column; the caller still adds
    /// it to the grid.
    /// </summary>
    private static FrameworkElement Cell(int row, int col, string text, double size, bool bold, HorizontalAlignment align, Brush fg)
    {
        var t = new TextBlock { Text = text, FontSize = size, FontWeight = bold ? FontWeights.Bold : FontWeights.Normal, Foreground = fg, HorizontalAlignment = align, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 6, 0) };
        Grid.SetRow(t, row); Grid.SetColumn(t, col);
        return t;
    }

    // ================================================================== VÝSLEDEK

    public void ShowResultPage(DeviceTestSession s)
    {
        // Serves both the end of a live test and the display of a stored session.
        _session = s;
        // Supplies a fixture when none has been loaded yet, e.g. when results are opened directly.
        _fixture ??= DeviceTestFixture.BuiltIn(s.FixtureKind);
        gridSetup.Visibility = Visibility.Collapsed;
        gridRun.Visibility = Visibility.Collapsed;
        gridResult.Visibility = Visibility.Visible;
        txtHeaderSub.Text = $"{s.FixtureName} · {(s.Mode == DeviceTestMode.Single ? "pevný test" : "průběžný test")} · {s.Start:d. M. yyyy H:mm}";

        // Any verdict other than OK or Warning is shown with the error colour, background and
        // icon.
        var (verdictBrush, bannerColor, verdictIcon) = s.Verdict switch
        {
            DeviceTestSeverity.OK => (TxtOk, Color.FromRgb(0xF1, 0xF8, 0xE9), MaterialDesignThemes.Wpf.PackIconKind.CheckCircle),
            DeviceTestSeverity.Warning => (TxtWarn, Color.FromRgb(0xFF, 0xF3, 0xE0), MaterialDesignThemes.Wpf.PackIconKind.AlertCircle),
            _ => (TxtErr, Color.FromRgb(0xFF, 0xEB, 0xEE), MaterialDesignThemes.Wpf.PackIconKind.AlertOctagon)
        };
        bannerVerdict.BorderBrush = verdictBrush;
        bannerVerdict.Background = new SolidColorBrush(bannerColor);
        iconVerdict.Kind = verdictIcon;
        iconVerdict.Foreground = verdictBrush;
        txtVerdict.Text = s.VerdictText;
        txtVerdict.Foreground = verdictBrush;

        // A list snapshot is bound instead of the session's own enumerable.
        lstSummary.ItemsSource = s.Summary.ToList();
        BuildStatsTable(s);
        // The tolerance text and the chart limits come from the built-in fixture for the session's
        // fixture kind.
        var fixture = DeviceTestFixture.BuiltIn(s.FixtureKind);
        txtResultTolerance.Text = $"Tolerance |Z|: varování ±{fixture.WarnPct.ToString("0.#", Cz)} %, chyba ±{fixture.ErrPct.ToString("0.#", Cz)} % " +
            $"(500 kHz ±{fixture.WarnPct500k.ToString("0.#", Cz)} / ±{fixture.ErrPct500k.ToString("0.#", Cz)} %, trup ±{fixture.TrunkWarnOhm.ToString("0.0", Cz)} / ±{fixture.TrunkErrOhm.ToString("0.0", Cz)} Ω); " +
            $"fázový úhel při 50 kHz ±{fixture.PaWarnDeg.ToString("0.0", Cz)}° / ±{fixture.PaErrDeg.ToString("0.0", Cz)}°. Reference: {s.ReferenceSource}.";

        // graf výsledků – odchylka v %
        var plot = NewPlot(s, fixture, forRunPage: false);
        // A segment's series is added only if it has plottable points, so segments without 50 kHz
        // percentage data are missing from the legend.
        for (int k = 0; k < DeviceTestFixture.Segments.Length; k++)
        {
            string seg = DeviceTestFixture.Segments[k];
            var ls = new LineSeries { Title = DeviceTestFixture.CzShort[seg], Color = Palette[k], StrokeThickness = 1.6, MarkerType = MarkerType.Circle, MarkerSize = 2.5, MarkerFill = Palette[k] };
            foreach (var r in s.Runs.Where(r => r.Ok))
            {
                var p = r.Point(seg, 50000);
                if (p != null && !double.IsNaN(p.DevPct)) ls.Points.Add(new DataPoint(r.Index, p.DevPct));
            }
            if (ls.Points.Count > 0) plot.Series.Add(ls);
        }
        foreach (var bad in s.Runs.Where(r => !r.Ok))
            plot.Annotations.Add(new LineAnnotation { Type = LineAnnotationType.Vertical, X = bad.Index, Color = OxyColor.FromRgb(211, 47, 47), StrokeThickness = 1.5 });
        ((LinearAxis)plot.Axes[0]).Minimum = 0.5;
        ((LinearAxis)plot.Axes[0]).Maximum = Math.Max(1, s.Runs.Count) + 0.5;
        // This also replaces the fixture that a live test loaded, for any later use of _fixture.
        _fixture = fixture;   // FitY používá fixture.ErrPct
        FitY(plot);
        plotResult.Model = plot;

        // Merges the findings of successful runs with the failures and sorts them by run index;
        // the sort is stable, so a run's findings keep their order.
        var ev = s.Runs.Where(r => r.Ok).SelectMany(r => r.Findings.Select(f => (idx: r.Index, t: r.Time, text: f)))
            .Concat(s.Runs.Where(r => !r.Ok).Select(r => (idx: r.Index, t: r.Time, text: "selhalo — " + r.Error)))
            .OrderBy(x => x.idx).Select(x => $"{x.t:HH:mm:ss}  měření {x.idx}: {x.text}").ToList();
        // A placeholder is shown so the list is never empty.
        if (ev.Count == 0) ev.Add("Bez zjištění — všechny hodnoty ve všech měřeních byly v toleranci.");
        lstResultEvents.ItemsSource = ev;

        txtSavedInfo.Text = "";
        // New references can be saved only from a live test and only in developer mode.
        btnUseAsReference.Visibility = !_replay && DevMode ? Visibility.Visible : Visibility.Collapsed;
    }

    // ---------------------------------------------------------- grafy OxyPlot

    private PlotModel NewPlot(DeviceTestSession s, DeviceTestFixture fx, bool forRunPage)
    {
        // Builds a plot with the x-axis at index 0 and the y-axis at index 1, the order that
        // ApplyRun and FitY cast by.
        var pm = new PlotModel { PlotAreaBorderColor = OxyColor.FromRgb(0xBD, 0xBD, 0xBD), PlotAreaBorderThickness = new OxyThickness(1),
            PlotMargins = new OxyThickness(44, 8, 12, 30), TextColor = OxyColors.Black, DefaultFontSize = 11 };
        // legenda vodorovně pod grafem
        pm.IsLegendVisible = true;
        pm.LegendPlacement = LegendPlacement.Outside;
        pm.LegendPosition = LegendPosition.BottomCenter;
        pm.LegendOrientation = LegendOrientation.Horizontal;
        pm.LegendFontSize = 11;
        pm.LegendSymbolLength = 16;
        pm.LegendBorder = OxyColors.Transparent;
        pm.LegendPadding = 2;
        pm.LegendItemSpacing = 10;
        // Single mode spans the planned runs and continuous mode starts with 10; Math.Max keeps
        // the span at least 1 when PlannedRuns is 0.
        int span = Math.Max(1, s.Mode == DeviceTestMode.Single ? s.PlannedRuns : 10);
        // Major ticks fall on each run up to 12 runs, and above that on about a tenth of the span,
        // e.g. 30 runs gives every 3rd.
        pm.Axes.Add(new LinearAxis { Position = OxyPlot.Axes.AxisPosition.Bottom, Title = "měření", Minimum = 0.5, Maximum = span + 0.5, MajorStep = span <= 12 ? 1 : Math.Ceiling(span / 10.0), MinorStep = 1, MajorGridlineStyle = LineStyle.None, TitleFontSize = 10, AxisTitleDistance = 2 });
        // The initial range is ±1.3 × ErrPct, and FitY may widen it later.
        pm.Axes.Add(new LinearAxis { Position = OxyPlot.Axes.AxisPosition.Left, Title = "odchylka [%]", Minimum = -fx.ErrPct * 1.3, Maximum = fx.ErrPct * 1.3, MajorGridlineStyle = LineStyle.Dot, MajorGridlineColor = OxyColor.FromRgb(0xE0, 0xE0, 0xE0), TitleFontSize = 10, AxisTitleDistance = 2 });
        // Dashed tolerance lines are drawn on both sides of zero, orange at the warning limit and
        // red at the error limit.
        foreach (var (lim, col) in new[] { (fx.WarnPct, OxyColor.FromRgb(0xFF, 0xB7, 0x4D)), (fx.ErrPct, OxyColor.FromRgb(0xEF, 0x53, 0x50)) })
        {
            pm.Annotations.Add(new LineAnnotation { Type = LineAnnotationType.Horizontal, Y = lim, Color = col, LineStyle = LineStyle.Dash, StrokeThickness = 1 });
            pm.Annotations.Add(new LineAnnotation { Type = LineAnnotationType.Horizontal, Y = -lim, Color = col, LineStyle = LineStyle.Dash, StrokeThickness = 1 });
        }
        // A solid grey line marks zero deviation.
        pm.Annotations.Add(new LineAnnotation { Type = LineAnnotationType.Horizontal, Y = 0, Color = OxyColor.FromRgb(0x9E, 0x9E, 0x9E), StrokeThickness = 1 });
        return pm;
    }

    // ---------------------------------------------------------- tabulka statistik

    private void BuildStatsTable(DeviceTestSession s)
    {
        var g = gridStats;
        // Cleared first because the result page can be shown several times on the same control.
        g.Children.Clear(); g.RowDefinitions.Clear(); g.ColumnDefinitions.Clear();
        string[] hdr = { "Segment", "Frekvence", "Reference", "Průměr", "SD", "Min", "Max", "Max. odchylka", "Fáz. úhel", "Stav" };
        // A width of 0 marks the last column as a star column that takes the remaining width.
        double[] w = { 120, 90, 100, 100, 70, 95, 95, 150, 110, 0 };
        for (int c = 0; c < hdr.Length; c++) g.ColumnDefinitions.Add(new ColumnDefinition { Width = w[c] > 0 ? new GridLength(w[c]) : new GridLength(1, GridUnitType.Star) });
        g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(26) });
        // Segment, frequency and state headers are left-aligned; the numeric headers are
        // right-aligned.
        for (int c = 0; c < hdr.Length; c++) g.Children.Add(Cell(0, c, hdr[c], 12.5, true, c < 2 || c == 9 ? HorizontalAlignment.Left : HorizontalAlignment.Right, new SolidColorBrush(Color.FromRgb(0x75, 0x75, 0x75))));
        int row = 1;
        foreach (var seg in DeviceTestFixture.Segments)
        {
            // A segment's rows are sorted by frequency; a segment with no statistics adds no rows.
            var rows = s.Stats.Where(x => x.Segment == seg).OrderBy(x => x.Frequency).ToList();
            for (int ri = 0; ri < rows.Count; ri++)
            {
                var r = rows[ri];
                g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(24) });
                // Shading goes on every even row, counted across the whole table and not per
                // segment.
                if (row % 2 == 0)
                {
                    var band = new Border { Background = new SolidColorBrush(Color.FromRgb(0xFA, 0xFA, 0xFA)) };
                    Grid.SetRow(band, row); Grid.SetColumnSpan(band, 10); g.Children.Add(band);
                }
                if (ri == 0) g.Children.Add(Cell(row, 0, DeviceTestEvaluator.Cap(DeviceTestFixture.Cz[seg]), 14, true, HorizontalAlignment.Left, System.Windows.Media.Brushes.Black));
                g.Children.Add(Cell(row, 1, DeviceTestEvaluator.FreqLabel(r.Frequency), 13, false, HorizontalAlignment.Left, new SolidColorBrush(Color.FromRgb(0x61, 0x61, 0x61))));
                g.Children.Add(Cell(row, 2, r.ExpectedZ.ToString("0.0", Cz) + " Ω", 13, false, HorizontalAlignment.Right, new SolidColorBrush(Color.FromRgb(0x61, 0x61, 0x61))));
                // Without any measured value, only the reference, a dash and "chybí" are shown,
                // and continue skips the statistics cells.
                if (r.N == 0) { g.Children.Add(Cell(row, 3, "—", 13, false, HorizontalAlignment.Right, System.Windows.Media.Brushes.Black)); g.Children.Add(Cell(row, 9, "chybí", 13, true, HorizontalAlignment.Left, TxtErr)); row++; continue; }
                g.Children.Add(Cell(row, 3, r.MeanZ.ToString("0.0", Cz) + " Ω", 14, true, HorizontalAlignment.Right, System.Windows.Media.Brushes.Black));
                g.Children.Add(Cell(row, 4, r.SdZ.ToString("0.00", Cz), 13, false, HorizontalAlignment.Right, System.Windows.Media.Brushes.Black));
                g.Children.Add(Cell(row, 5, r.MinZ.ToString("0.0", Cz), 13, false, HorizontalAlignment.Right, System.Windows.Media.Brushes.Black));
                g.Children.Add(Cell(row, 6, r.MaxZ.ToString("0.0", Cz), 13, false, HorizontalAlignment.Right, System.Windows.Media.Brushes.Black));
                // With a NaN percentage only the ohm deviation is shown; otherwise the percentage
                // is shown with the ohms in brackets.
                string dev = double.IsNaN(r.MaxAbsDevPct) ? r.MaxAbsDevOhm.ToString("0.0", Cz) + " Ω"
                    : r.MaxAbsDevPct.ToString("0.0", Cz) + " % (" + r.MaxAbsDevOhm.ToString("0.0", Cz) + " Ω)";
                g.Children.Add(Cell(row, 7, dev, 13, false, HorizontalAlignment.Right,
                    r.Severity == DeviceTestSeverity.OK ? System.Windows.Media.Brushes.Black : r.Severity == DeviceTestSeverity.Warning ? TxtWarn : TxtErr));
                // fázový úhel: průměr naměřených / referenční hodnota
                g.Children.Add(Cell(row, 8, (Math.Round(r.MeanPa, 1) + 0.0).ToString("0.0", Cz) + "° / " + r.ExpectedPa.ToString("0.0", Cz) + "°",
                    13, false, HorizontalAlignment.Right, new SolidColorBrush(Color.FromRgb(0x75, 0x75, 0x75))));
                // An OK row marked unstable is labelled "nestabilní" in the warning colour.
                string stateText; System.Windows.Media.Brush stateBrush;
                (stateText, stateBrush) = r.Severity switch
                {
                    DeviceTestSeverity.OK => (r.Unstable ? "nestabilní" : "OK", r.Unstable ? TxtWarn : TxtOk),
                    DeviceTestSeverity.Warning => ("varování", TxtWarn),
                    _ => ("CHYBA", TxtErr)
                };
                g.Children.Add(Cell(row, 9, stateText, 13, true, HorizontalAlignment.Left, stateBrush));
                row++;
            }
        }
    }

    // ================================================================== AKCE

    private void btnSavePdf_Click(object sender, RoutedEventArgs e)
    {
        // Saves the PDF protocol and the session JSON side by side, then opens the PDF.
        if (_session == null) return;
        var dlgPDF = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Uložit protokol o kontrole zařízení",
            Filter = "PDF protokol (*.pdf)|*.pdf",
            FileName = _session.BaseFileName + ".pdf",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
        };
        if (dlgPDF.ShowDialog() != true) return;
        try
        {
            Mouse.OverrideCursor = Cursors.Wait;
            // The report is built from the current session.
            var report = new DeviceTestReport(_session, true);
            ReportExport.SavePdf(report, dlgPDF.FileName, System.Printing.PageOrientation.Portrait);
            // The JSON gets the PDF's name with a .json extension, so the data sits next to the
            // protocol.
            string jsonPath = System.IO.Path.ChangeExtension(dlgPDF.FileName, ".json");
            _session.Save(jsonPath);
            txtSavedInfo.Text = $"Uloženo: {dlgPDF.FileName} (+ data v {System.IO.Path.GetFileName(jsonPath)})";
            // Opens the PDF in the shell's default viewer; a failure to open it is ignored because
            // the files are already saved.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dlgPDF.FileName) { UseShellExecute = true }); } catch { }
        }
        catch (Exception ex) { Errors.Log("Uložení protokolu kontroly zařízení", ex, true); }
        finally { Mouse.OverrideCursor = null; }
    }

    private void btnUseAsReference_Click(object sender, RoutedEventArgs e)
    {
        // A reference needs at least one successful run, and the user must confirm before it is
        // written.
        if (_session == null || _session.RunsOk == 0) return;
        if (MessageBox.Show($"Uložit průměry tohoto testu ({_session.RunsOk} měření) jako referenci pro přípravek „{_session.FixtureName}“ na tomto počítači?",
            "Nová reference", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try
        {
            // Writes into the same folder that RunTestAsync passes to DeviceTestFixture.Load, and
            // returns the written path for display.
            string path = DeviceTestFixture.SaveOverride(_session, ReferenceFolder);
            txtSavedInfo.Text = "Reference uložena: " + path;
        }
        catch (Exception ex) { Errors.Log("Uložení reference", ex, true); }
    }

    /// <summary>
    /// With no replay info, this resets _replay and restarts live device polling.
    /// </summary>
    private void btnNewTest_Click(object sender, RoutedEventArgs e) => ShowSetupPage();
    private void btnClose_Click(object sender, RoutedEventArgs e) => CloseRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Stops polling, cancels any running loop and releases the runner.
    /// </summary>
    public void Shutdown() { _deviceTimer.Stop(); _cts?.Cancel(); DeviceTestRunner.Release(); }
    public bool IsRunning => _running;
}
