/*
 * Runs a grip-dynamometer test as a WPF screen: a 33 ms dispatcher timer drains force frames,
 * advances a phase state machine and redraws charts and a gauge from the shared force history. A
 * setup screen waits for signal and stabilisation, then Start runs either a strength test (timed
 * grip/rest cycles) or an endurance test (two valid maximum attempts, a confirmation screen, then
 * a timed hold inside a target band). Each phase change goes through TransitionTo, which stamps
 * the phase start time and logs timed event markers. On completion, error or partial cancel,
 * FinalizeAndSave stops recording, computes results and shows a preview that Save persists.
 */
using JalneLor.Analysis;
using JalneLor.Device;
using JalneLor.Device.DynProto;
using JalneLor.Speech;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using FontWeights = System.Windows.FontWeights;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using VerticalAlignment = System.Windows.VerticalAlignment;

namespace JalneLor.Components.DYN
{
    public partial class DynAcquisition : UserControl
    {
        /// <summary>
        /// Callback awaited with the new session after a successful save; it is skipped when null.
        /// </summary>
        private readonly Func<Session, System.Threading.Tasks.Task> _refreshAction;
        /// <summary>
        /// Drives everything on the UI thread; SetupTimers starts it, and both FinalizeAndSave and
        /// Cleanup stop it.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _timer;
        /// <summary>
        /// Current state-machine phase. It is changed only through TransitionTo, so the phase start
        /// time and countdown sentinel stay in step with it.
        /// </summary>
        private DynTestPhase _phase;
        /// <summary>
        /// Reference point for every phase tick's elapsed time. UpdateReconnection shifts it after
        /// a signal gap so the phase resumes where it paused.
        /// </summary>
        private DateTime _phaseStartTime;
        /// <summary>
        /// Timed markers collected during the test; the same list instance is handed to the raw
        /// data in FinalizeAndSave.
        /// </summary>
        private List<DynEvent> _events = new();
        /// <summary>
        /// One-based number of the current strength cycle. It is set to 1 when warm-up ends and
        /// advanced in Tick_Rest.
        /// </summary>
        private int _cycleIndex;
        /// <summary>
        /// Peak per completed strength cycle, keyed by cycle number, used for the progress row
        /// labels.
        /// </summary>
        private List<(int index, double peakKg)> _cycleResults = new();
        /// <summary>
        /// Only MVC attempts whose peak reached 2.0 kg. Weaker attempts are counted in
        /// _mvcFailCount instead.
        /// </summary>
        private List<double> _mvcAttempts = new();
        private DYNType _testType;
        private DynHand _hand;
        private int _handlePositionMm;
        /// <summary>
        /// Time origin for AddMarker timestamps, set when the WARMUP phase starts recording.
        /// </summary>
        private DateTime _recordingStart;
        /// <summary>
        /// Latches once the five-second stabilisation check on the setup screen has run, so the
        /// auto-tare happens at most once there.
        /// </summary>
        private bool _stabilizationComplete;
        /// <summary>
        /// Set in SetupTimers; the setup screen measures its five-second stabilisation delay from
        /// here.
        /// </summary>
        private DateTime _streamStartTime;
        /// <summary>
        /// Number of MVC attempts below 2.0 kg; reaching 3 sends the test to ERROR from Tick_Rest.
        /// </summary>
        private int _mvcFailCount;
        /// <summary>
        /// Last countdown digit announced. It is reset to -1 on every transition so the first digit
        /// of a new countdown always differs and is spoken.
        /// </summary>
        private int _lastCountdownSecond = -1;
        private EnduranceTerminationReason _terminationReason;
        /// <summary>
        /// False until force first enters the green zone during the hold; the on-screen endurance
        /// timer counts from that moment, not from the phase start.
        /// </summary>
        private bool _enduranceTimerStarted;
        private DateTime _enduranceActualStart;
        /// <summary>
        /// Start of the current signal outage; UpdateReconnection gives up 10 s after it.
        /// </summary>
        private DateTime _disconnectTime;
        /// <summary>
        /// While true, the tick skips the state machine and chart updates and only polls for the
        /// signal returning.
        /// </summary>
        private bool _isPaused;
        /// <summary>
        /// How far into the phase the signal was lost, restored into _phaseStartTime on
        /// reconnection.
        /// </summary>
        private TimeSpan _pausedElapsed;

        // Charts
        private PlotModel _chartModel;
        /// <summary>
        /// Force line of the execution chart; its items are rebuilt every tick from _chartPoints.
        /// </summary>
        private LineSeries _forceSeries;
        /// <summary>
        /// Reusable buffer of at most 512 points. Any points beyond that in the visible window are
        /// dropped rather than growing the array.
        /// </summary>
        private DataPoint[] _chartPoints = new DataPoint[512];

        /// <summary>
        /// Endurance hold chart, built in InitEnduranceChart with a green band, a dashed target
        /// line and the force series.
        /// </summary>
        private PlotModel _enduranceChartModel;
        private LineSeries _enduranceForceSeries;
        private AreaSeries _enduranceZoneSeries;
        /// <summary>
        /// Separate 512-point buffer for the endurance chart so the two charts never share one
        /// array.
        /// </summary>
        private DataPoint[] _enduranceChartPoints = new DataPoint[512];

        // Gauge
        private Rectangle _greenZoneRect;
        /// <summary>
        /// Horizontal bar showing current force on the gauge canvas; its colour follows the same
        /// green/orange/red rule as the endurance force text.
        /// </summary>
        private Border _forceMarkerBorder;
        private Line _targetLine;
        /// <summary>
        /// Guards UpdateGauge until InitGauge has created the canvas shapes it positions.
        /// </summary>
        private bool _gaugeInitialized;

        /// <summary>
        /// The stream and timer start immediately on construction, so the setup screen's signal
        /// check begins as soon as the control exists.
        /// </summary>
        public DynAcquisition(Func<Session, System.Threading.Tasks.Task> refreshAction)
        {
            InitializeComponent();
            _refreshAction = refreshAction;
            SetupTimers();
        }

        /// <summary>
        /// Starts the device stream and resets the decoder, reader and force service before the
        /// first tick so no stale frames or history carry over from a previous test.
        /// </summary>
        private void SetupTimers()
        {
            BTDevice.Stream_Start_DYN();
            BTDevice.DynDecoder.Reset();
            DynForceReader.Reset();
            DynForceService.Reset();
            _streamStartTime = DateTime.Now;
            // 33 ms gives about 30 ticks per second; Timer_Tick passes the same 33 to
            // DynForceService.Update rather than a measured interval.
            _timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
            _timer.Tick += Timer_Tick;
            _timer.Start();
        }

        /// <summary>
        /// Per-tick order: drain frames and update the service first so every later step sees fresh
        /// force, then either the setup screen, reconnection polling, or the phase tick followed by
        /// the signal-loss check and redraws of whichever screen is visible.
        /// </summary>
        private void Timer_Tick(object sender, EventArgs e)
        {
            // Drained even on the setup screen and while paused, so frames keep being consumed
            // during every screen.
            int newFrames = DynForceReader.DrainFrames();
            DynForceService.Update(33, newFrames);

            // Setup screen
            if (gridSetup.Visibility == Visibility.Visible)
            {
                // The setup screen returns early, so no phase logic runs until Start is pressed.
                UpdateSetupScreen();
                return;
            }

            // Paused during reconnection
            if (_isPaused) { UpdateReconnection(); return; }

            // Elapsed time of the current phase; each Tick_ method compares it to that phase's
            // fixed or configured duration.
            TimeSpan elapsed = DateTime.Now - _phaseStartTime;

            // Run state machine tick
            switch (_phase)
            {
                // MVC_CONFIRM, ENDURANCE_DONE, COMPLETE and ERROR have no case here, so the switch
                // does nothing for them.
                case DynTestPhase.WARMUP: Tick_Warmup(elapsed); break;
                case DynTestPhase.CYCLE_READY:
                case DynTestPhase.MVC_READY: Tick_Ready(elapsed); break;
                case DynTestPhase.CYCLE_COUNTDOWN:
                case DynTestPhase.MVC_COUNTDOWN:
                case DynTestPhase.ENDURANCE_COUNTDOWN: Tick_Countdown(elapsed); break;
                case DynTestPhase.CYCLE_GRIP:
                case DynTestPhase.MVC_GRIP: Tick_Grip(elapsed); break;
                case DynTestPhase.CYCLE_REST:
                case DynTestPhase.MVC_REST: Tick_Rest(elapsed); break;
                case DynTestPhase.ENDURANCE_READY: Tick_EnduranceReady(elapsed); break;
                case DynTestPhase.ENDURANCE_HOLD: Tick_EnduranceHold(elapsed); break;
                case DynTestPhase.IDLE: break;
            }

            // Check signal loss
            if (IsActivePhase() && !DynForceReader.IsReceiving && !_isPaused)
                BeginReconnection();

            // Update execution charts
            if (gridExecution.Visibility == Visibility.Visible)
            {
                // A 10 s window for the short grip phases and 30 s (below) for the endurance hold.
                UpdateRealtimeChart(plotRealtime, _chartModel, _forceSeries, _chartPoints, 10);
                UpdateSemaphoreForce();
            }

            // Update endurance screen
            if (gridEnduranceHold.Visibility == Visibility.Visible)
            {
                UpdateRealtimeChart(plotEndurance, _enduranceChartModel, _enduranceForceSeries, _enduranceChartPoints, 30);
                UpdateEnduranceDisplay();
                UpdateGauge();
            }
        }

        // ==================== Setup Screen ====================

        private void UpdateSetupScreen()
        {
            // Seconds since the stream started; the stabilisation check waits for 5.0 before
            // acting.
            double elapsed = (DateTime.Now - _streamStartTime).TotalSeconds;

            // After 5s, check stabilization
            if (!_stabilizationComplete)
            {
                // During the first five seconds nothing on the setup screen is refreshed.
                if (elapsed < 5.0) return;

                // 5s elapsed — check result
                _stabilizationComplete = true;
                if (DynForceReader.IsReceiving)
                {
                    // Auto-tare if near zero
                    if (DynForceReader.LastRawForceKg < 0.5)
                        DynForceReader.AutoTare(500);
                }
            }

            if (DynForceReader.IsReceiving)
            {
                signalBar.Background = new SolidColorBrush(Color.FromRgb(0x66, 0xBB, 0x6A));
                txtSignalBar.Text = "Signál OK";

                double force = DynForceReader.LastForceKg;
                // Frame type 0 shows two decimals and any other type one; the same rule is
                // repeated wherever live force is printed.
                string fmt = (byte)DynForceReader.LastFrameType == 0 ? "F2" : "F1";
                txtSetupForce.Text = force.ToString(fmt);
                txtSetupForce.Foreground = new SolidColorBrush(Color.FromRgb(0x33, 0x33, 0x33));

                // Start and Tare are only usable while frames arrive; losing signal disables Start
                // again on the next tick.
                btnStart.IsEnabled = true;
                btnTare.Visibility = Visibility.Visible;

                // Packet pacing diagnostics
                PacingStats st = BTDevice.DynDecoder.Stats;
                // CRC shown as valid over valid-plus-error packets, e.g. 980 valid and 20 errors
                // prints "CRC 980/1000".
                long total = st.CrcValid + st.CrcErrors;
                string diag = $"Pkt {st.PacketIntervalMs:F0} ±{st.PacketJitterMs:F0} ms" +
                              $"   Frm {st.FrameIntervalMs:F0} ±{st.FrameJitterMs:F0} ms" +
                              $"   CRC {st.CrcValid}/{total}";
                // The burst share is appended only above 5 %, e.g. a ratio of 0.12 adds "Burst
                // 12%".
                if (st.BurstRatio > 0.05) diag += $"   Burst {st.BurstRatio * 100:F0}%";
                txtDiagnostics.Text = diag;
            }
            else
            {
                signalBar.Background = new SolidColorBrush(Color.FromRgb(0xEF, 0x53, 0x50));
                txtSignalBar.Text = "Žádný signál";
                txtSetupForce.Text = "---";
                txtSetupForce.Foreground = new SolidColorBrush(Color.FromRgb(0x9E, 0x9E, 0x9E));
                btnStart.IsEnabled = false;
                btnTare.Visibility = Visibility.Collapsed;
            }
        }

        // ==================== Chart Updates ====================

        private void UpdateRealtimeChart(OxyPlot.Wpf.PlotView view, PlotModel model, LineSeries series, DataPoint[] points, double windowSec)
        {
            // Both charts call this before their models exist only if they are visible; a null
            // model or empty history leaves the chart untouched.
            if (model == null) return;
            var history = DynForceService.ForceHistory;
            if (history.Count == 0) return;

            double latestT = history[^1].Time;
            // Start of the visible window clamped at zero. With latest sample at 25.3 s and a 10 s
            // window it is 15.3; at 4.0 s it is 0.
            double windowStart = Math.Max(0, latestT - windowSec);

            int count = 0;
            foreach (var (timeSec, forceKg) in history)
            {
                // Samples are assumed in time order; older ones are skipped and copying stops once
                // the buffer is full.
                if (timeSec < windowStart) continue;
                if (count >= points.Length) break;
                points[count++] = new DataPoint(timeSec, forceKg);
            }

            // Slots past the copied count are reset to Undefined so leftovers from a longer
            // earlier window are never drawn.
            for (int i = count; i < points.Length; i++) points[i] = DataPoint.Undefined;

            if (model.Axes.Count > 0)
            {
                model.Axes[0].Minimum = windowStart;
                // Axis 0 is the bottom time axis added first in CreateChartModel; the extra 0.5 s
                // leaves a margin after the newest sample, e.g. 15.3 to 25.8.
                model.Axes[0].Maximum = latestT + 0.5;
            }

            // Only the first count points are exposed to the series, and InvalidatePlot(true)
            // makes OxyPlot re-read them.
            series.ItemsSource = new ArraySegment<DataPoint>(points, 0, count);
            view.InvalidatePlot(true);
        }

        private void UpdateSemaphoreForce()
        {
            // Live force and running peak replace the semaphore text only while a grip is active;
            // other phases keep the text set by TransitionTo.
            if (_phase == DynTestPhase.CYCLE_GRIP || _phase == DynTestPhase.MVC_GRIP)
            {
                double force = DynForceService.CurrentForceKg;
                var fmt = (byte)DynForceReader.LastFrameType == 0 ? "F2" : "F1";
                txtSemaphoreMain.Text = $"{force.ToString(fmt)} kg";
                txtSemaphoreSub.Text = $"peak: {DynForceService.RunningPeakKg:F1} kg";
            }
        }

        /// <summary>
        /// Colour rule: green when the service reports the zone, orange when above the upper bound,
        /// red otherwise (below the band).
        /// </summary>
        private void UpdateEnduranceDisplay()
        {
            double force = DynForceService.CurrentForceKg;
            var fmt = (byte)DynForceReader.LastFrameType == 0 ? "F2" : "F1";
            txtEnduranceForce.Text = force.ToString(fmt);

            if (DynForceService.IsInGreenZone)
                txtEnduranceForce.Foreground = new SolidColorBrush(Color.FromRgb(0x66, 0xBB, 0x6A));
            else if (force > DynForceService.GreenZoneUpper)
                txtEnduranceForce.Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0xA7, 0x26));
            else
                txtEnduranceForce.Foreground = new SolidColorBrush(Color.FromRgb(0xE5, 0x39, 0x35));

            // Before the first green-zone entry the timer text keeps the placeholder set by the
            // Continue button.
            if (_enduranceTimerStarted)
            {
                double sec = (DateTime.Now - _enduranceActualStart).TotalSeconds;
                txtEnduranceTimer.Text = $"{sec:F1} s";
            }

            txtEnduranceOnTarget.Text = $"Na cíli: {DynForceService.TimeOnTargetPct:F0} %";
        }

        // ==================== Chart/Gauge Init ====================

        private void InitExecutionChart()
        {
            // Built when Start is pressed, since the chart is only needed from the execution
            // screen onward.
            _chartModel = CreateChartModel();
            _forceSeries = CreateForceSeries();
            _chartModel.Series.Add(_forceSeries);
            plotRealtime.Model = _chartModel;
        }

        /// <summary>
        /// Built when the settings screen is confirmed, after MVC_CONFIRM has set the target and
        /// band, because the band, target line and axis limits are read once here and not updated
        /// later.
        /// </summary>
        private void InitEnduranceChart()
        {
            _enduranceChartModel = CreateChartModel();

            _enduranceZoneSeries = new AreaSeries
            {
                Color = OxyColor.FromAColor(60, OxyColor.FromRgb(0x66, 0xBB, 0x6A)),
                Fill = OxyColor.FromAColor(40, OxyColor.FromRgb(0x66, 0xBB, 0x6A)),
                StrokeThickness = 0
            };
            // The band is drawn from x = 0 to 10000 s so it spans any time window the chart
            // scrolls to.
            _enduranceZoneSeries.Points.Add(new DataPoint(0, DynForceService.GreenZoneUpper));
            _enduranceZoneSeries.Points.Add(new DataPoint(10000, DynForceService.GreenZoneUpper));
            _enduranceZoneSeries.Points2.Add(new DataPoint(0, DynForceService.GreenZoneLower));
            _enduranceZoneSeries.Points2.Add(new DataPoint(10000, DynForceService.GreenZoneLower));
            _enduranceChartModel.Series.Add(_enduranceZoneSeries);

            _enduranceChartModel.Annotations.Add(new LineAnnotation
            {
                Type = LineAnnotationType.Horizontal,
                Y = DynForceService.TargetForceKg,
                Color = OxyColor.FromAColor(120, OxyColor.FromRgb(0x4C, 0xAF, 0x50)),
                StrokeThickness = 1,
                LineStyle = OxyPlot.LineStyle.Dash
            });

            _enduranceForceSeries = CreateForceSeries();
            _enduranceChartModel.Series.Add(_enduranceForceSeries);

            // Y limits extend two band widths each side of the target, e.g. band 18–22 kg and
            // target 20 give 12–28 kg; a band narrower than 0.1 kg is treated as 4 kg, giving
            // 12–28 as well.
            double range = DynForceService.GreenZoneUpper - DynForceService.GreenZoneLower;
            if (range < 0.1) range = 4.0;
            // Axes[1] is the left force axis, added second in CreateChartModel.
            Axis yAxis = _enduranceChartModel.Axes[1];
            yAxis.Minimum = Math.Max(0, DynForceService.TargetForceKg - range * 2);
            yAxis.Maximum = DynForceService.TargetForceKg + range * 2;

            plotEndurance.Model = _enduranceChartModel;
        }

        /// <summary>
        /// Axis order matters: index 0 must be the bottom time axis and index 1 the left force
        /// axis, because UpdateRealtimeChart and InitEnduranceChart address them by index.
        /// </summary>
        private PlotModel CreateChartModel()
        {
            var model = new PlotModel
            {
                Background = OxyColors.Transparent,
                PlotAreaBorderColor = OxyColor.FromRgb(0xE0, 0xE0, 0xE0),
                TextColor = OxyColor.FromRgb(0x78, 0x78, 0x78),
                Padding = new OxyThickness(0)
            };

            model.Axes.Add(new LinearAxis
            {
                Position = AxisPosition.Bottom, Title = "s",
                MajorGridlineStyle = OxyPlot.LineStyle.Dot,
                MajorGridlineColor = OxyColor.FromRgb(0xE6, 0xE6, 0xE6),
                TextColor = OxyColor.FromRgb(0x96, 0x96, 0x96),
                TitleFontSize = 11, FontSize = 10
            });

            model.Axes.Add(new LinearAxis
            {
                Position = AxisPosition.Left, Title = "kg", Minimum = 0,
                MajorGridlineStyle = OxyPlot.LineStyle.Dot,
                MajorGridlineColor = OxyColor.FromRgb(0xE6, 0xE6, 0xE6),
                TextColor = OxyColor.FromRgb(0x96, 0x96, 0x96),
                TitleFontSize = 11, FontSize = 10
            });

            return model;
        }

        private LineSeries CreateForceSeries()
        {
            return new LineSeries
            {
                Color = OxyColor.FromRgb(0x66, 0xBB, 0x6A),
                StrokeThickness = 2
            };
        }

        /// <summary>
        /// Children are added in draw order, so the force marker added last renders above the band
        /// and target line.
        /// </summary>
        private void InitGauge()
        {
            gaugeCanvas.Children.Clear();

            _greenZoneRect = new Rectangle
            {
                Fill = new SolidColorBrush(Color.FromArgb(80, 0x66, 0xBB, 0x6A)),
                Stroke = new SolidColorBrush(Color.FromRgb(0x66, 0xBB, 0x6A)),
                StrokeThickness = 1, RadiusX = 4, RadiusY = 4
            };
            gaugeCanvas.Children.Add(_greenZoneRect);

            _targetLine = new Line
            {
                Stroke = new SolidColorBrush(Color.FromRgb(0x4C, 0xAF, 0x50)),
                StrokeThickness = 2, StrokeDashArray = new DoubleCollection { 4, 3 }
            };
            gaugeCanvas.Children.Add(_targetLine);

            _forceMarkerBorder = new Border
            {
                Height = 4,
                CornerRadius = new CornerRadius(2),
                Background = Brushes.Green
            };
            gaugeCanvas.Children.Add(_forceMarkerBorder);

            _gaugeInitialized = true;
        }

        /// <summary>
        /// Canvas size is 0 before layout, so the gauge is skipped until it has been measured.
        /// </summary>
        private void UpdateGauge()
        {
            if (!_gaugeInitialized) return;
            double h = gaugeCanvas.ActualHeight, w = gaugeCanvas.ActualWidth;
            if (h <= 0 || w <= 0) return;

            // Same band-width fallback and ±2 band scale as the endurance chart, so the gauge and
            // chart show the same force range.
            double range = DynForceService.GreenZoneUpper - DynForceService.GreenZoneLower;
            if (range < 0.1) range = 4.0;

            double gaugeMin = Math.Max(0, DynForceService.TargetForceKg - range * 2);
            double gaugeMax = DynForceService.TargetForceKg + range * 2;
            double gaugeRange = gaugeMax - gaugeMin;

            // Maps force to a canvas y with the maximum at the top. With h = 200 and range 12–28,
            // 20 kg gives 100 and 30 kg clamps to 28, giving 0.
            double ForceToY(double force)
            {
                double clamped = Math.Max(gaugeMin, Math.Min(gaugeMax, force));
                return h * (1 - (clamped - gaugeMin) / gaugeRange);
            }

            // The local function captures gaugeRange as a variable, so this reassignment takes
            // effect in every ForceToY call below.
            if (gaugeRange < 1) gaugeRange = 16;

            double zoneTopY = ForceToY(DynForceService.GreenZoneUpper);
            double zoneBottomY = ForceToY(DynForceService.GreenZoneLower);
            Canvas.SetLeft(_greenZoneRect, 0);
            Canvas.SetTop(_greenZoneRect, zoneTopY);
            _greenZoneRect.Width = w;
            // Height is clamped at zero in case the computed top lies below the bottom.
            _greenZoneRect.Height = Math.Max(0, zoneBottomY - zoneTopY);

            double targetY = ForceToY(DynForceService.TargetForceKg);
            _targetLine.X1 = 0; _targetLine.X2 = w;
            _targetLine.Y1 = targetY; _targetLine.Y2 = targetY;

            double forceY = ForceToY(DynForceService.CurrentForceKg);
            // The marker is 4 px tall, so its top is kept within 0..h-4 to keep the whole bar on
            // the canvas.
            forceY = Math.Max(0, Math.Min(h - 4, forceY));
            Canvas.SetLeft(_forceMarkerBorder, 0);
            Canvas.SetTop(_forceMarkerBorder, forceY);
            _forceMarkerBorder.Width = w;

            bool inZone = DynForceService.IsInGreenZone;
            bool isOvershoot = DynForceService.CurrentForceKg > DynForceService.GreenZoneUpper;
            _forceMarkerBorder.Background = inZone
                ? new SolidColorBrush(Color.FromRgb(0x4C, 0xAF, 0x50))
                : isOvershoot
                    ? new SolidColorBrush(Color.FromRgb(0xFF, 0xA7, 0x26))
                    : new SolidColorBrush(Color.FromRgb(0xE5, 0x39, 0x35));

            txtGaugeUpper.Text = $"{gaugeMax:F0}";
            txtGaugeTarget.Text = $"{DynForceService.TargetForceKg:F1}";
            txtGaugeLower.Text = $"{gaugeMin:F0}";
        }

        // ==================== Button Handlers ====================

        private void btnTare_Click(object sender, RoutedEventArgs e) { DynForceReader.SetTare(); }

        /// <summary>
        /// Reads the test type and hand from the radio buttons, then starts the execution screen in
        /// WARMUP; the handle position is always stored as 0.
        /// </summary>
        private void btnStart_Click(object sender, RoutedEventArgs e)
        {
            _testType = rbStrength.IsChecked == true ? DYNType.Strength : DYNType.Endurance;
            _hand = rbLeft.IsChecked == true ? DynHand.Left : DynHand.Right;
            _handlePositionMm = 0;
            InitExecutionChart();
            ShowScreen(gridExecution);
            txtExecHand.Text = _hand == DynHand.Left ? "L (levá)" : "P (pravá)";
            TransitionTo(DynTestPhase.WARMUP);
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Used from the setup screen, before WARMUP starts recording, so only the timer and
            // stream need stopping.
            Cleanup();
            Dialogs.Clear();
        }

        /// <summary>
        /// Asks whether to save only when at least one grip finished or a hold began; otherwise
        /// nothing is worth keeping and the test is discarded at once.
        /// </summary>
        private void btnCancelTest_Click(object sender, RoutedEventArgs e)
        {
            bool hasPartialGrip = _events.Any(ev =>
                ev.Type == DynEventType.GripEnd || ev.Type == DynEventType.EnduranceStart);

            if (hasPartialGrip)
            {
                var result = MessageBox.Show("Test probíhá. Uložit částečné výsledky?",
                    "Zrušit test", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);

                // Cancel in the dialog does nothing, and the timer keeps running so the test
                // carries on.
                if (result == MessageBoxResult.Yes)
                {
                    // A hold in progress is closed with a user-stopped reason before finalising,
                    // so its tracking ends the same way as an automatic finish.
                    if (_phase == DynTestPhase.ENDURANCE_HOLD)
                    {
                        _terminationReason = EnduranceTerminationReason.UserStopped;
                        DynForceService.EndEnduranceTracking();
                    }
                    FinalizeAndSave();
                }
                else if (result == MessageBoxResult.No)
                {
                    DiscardAndClose();
                }
            }
            else
            {
                DiscardAndClose();
            }
        }

        /// <summary>
        /// Save is disabled first so a second click cannot start another save while the first is
        /// awaited.
        /// </summary>
        private async void btnSave_Click(object sender, RoutedEventArgs e)
        {
            btnSave.IsEnabled = false;
            await SaveMeasurement();
            Dialogs.Clear();
        }

        /// <summary>
        /// Discards both stored attempts and restarts the MVC sequence; _mvcFailCount is not reset
        /// here.
        /// </summary>
        private void btnMvcRetry_Click(object sender, RoutedEventArgs e)
        {
            btnSettingsRetry.Visibility = Visibility.Collapsed;
            txtSettingsWarning.Visibility = Visibility.Collapsed;
            _mvcAttempts.Clear();
            ShowScreen(gridExecution);
            TransitionTo(DynTestPhase.MVC_READY);
        }

        private void btnDiscard_Click(object sender, RoutedEventArgs e)
        {
            var result = MessageBox.Show("Opravdu zahodit výsledky měření?",
                "Zahodit", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (result == MessageBoxResult.Yes) DiscardAndClose();
        }

        /// <summary>
        /// The endurance chart and gauge are built here, after MVC_CONFIRM has set the target and
        /// band they read.
        /// </summary>
        private void btnSettingsContinue_Click(object sender, RoutedEventArgs e)
        {
            InitEnduranceChart();
            InitGauge();
            ShowScreen(gridEnduranceHold);
            txtEnduranceHand.Text = _hand == DynHand.Left ? "L (levá)" : "P (pravá)";
            txtEnduranceTarget.Text = $"Cíl: {DynForceService.TargetForceKg:F1} kg";
            txtEnduranceOnTarget.Text = "Na cíli: --- %";
            txtEnduranceTimer.Text = "---";
            TransitionTo(DynTestPhase.ENDURANCE_READY);
        }

        // ==================== Phase Management ====================

        private void ShowScreen(Grid screen)
        {
            // Hides all five screens and shows one; the reconnect overlay is not among them and
            // keeps its own visibility.
            gridSetup.Visibility = Visibility.Collapsed;
            gridExecution.Visibility = Visibility.Collapsed;
            gridEnduranceSettings.Visibility = Visibility.Collapsed;
            gridEnduranceHold.Visibility = Visibility.Collapsed;
            gridResults.Visibility = Visibility.Collapsed;
            screen.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Every transition restarts the phase clock and countdown sentinel before the
        /// phase-specific entry actions run.
        /// </summary>
        private void TransitionTo(DynTestPhase newPhase)
        {
            _phase = newPhase;
            _phaseStartTime = DateTime.Now;
            _lastCountdownSecond = -1;

            switch (newPhase)
            {
                case DynTestPhase.WARMUP:
                    // Reader and service are reset again so history and peaks from the setup
                    // screen are not part of the recording.
                    DynForceReader.Reset();
                    DynForceService.Reset();
                    DynForceReader.StartRecording();
                    BTDevice.IsRecording = true; // Start saving full BLE stream
                    // Set before the first marker so WARMUP is logged at about 0 s and later
                    // markers are relative to recording start.
                    _recordingStart = DateTime.Now;
                    AddMarker(DynEventType.PhaseStart, "WARMUP");
                    TTS.SpeakFaF("dyn_pripravte_se");
                    UpdateSemaphore(Color.FromRgb(0x9E, 0x9E, 0x9E), "Ověřuji signál...", "");
                    UpdateProgressBar(0, 1);
                    txtExecHeader.Text = _testType == DYNType.Strength
                        ? "Maximální síla" : "Vytrvalostní test — Maximum";
                    break;

                case DynTestPhase.CYCLE_READY:
                    AddMarker(DynEventType.PhaseStart, $"CYCLE_READY_{_cycleIndex}");
                    // Cycle 1 uses a different spoken prompt from later cycles.
                    TTS.SpeakFaF(_cycleIndex > 1 ? "dyn_dalsi_cyklus" : "dyn_pripravte_ruku");
                    UpdateSemaphore(Color.FromRgb(0xE5, 0x39, 0x35), "Připravte se",
                        $"Cyklus {_cycleIndex}/{DynForceService.Config.StrengthCycleCount}");
                    txtExecHeader.Text = $"Maximální síla — Cyklus {_cycleIndex}/{DynForceService.Config.StrengthCycleCount}";
                    UpdateCycleProgress();
                    break;

                case DynTestPhase.CYCLE_COUNTDOWN:
                case DynTestPhase.MVC_COUNTDOWN:
                case DynTestPhase.ENDURANCE_COUNTDOWN:
                    // The countdown phases only set the opening "3"; Tick_Countdown updates the
                    // digit.
                    UpdateSemaphore(Color.FromRgb(0xFF, 0xA7, 0x26), "3", "");
                    break;

                case DynTestPhase.CYCLE_GRIP:
                    AddMarker(DynEventType.GripStart, $"GRIP_{_cycleIndex}", intVal: _cycleIndex);
                    TTS.SpeakFaF("dyn_stisknete");
                    DynForceService.BeginGripPhase();
                    UpdateSemaphore(Color.FromRgb(0x66, 0xBB, 0x6A), "0,0 kg", "STISKNĚTE!");
                    txtExecHeader.Text = $"Maximální síla — Cyklus {_cycleIndex}/{DynForceService.Config.StrengthCycleCount}";
                    break;

                case DynTestPhase.CYCLE_REST:
                    // Ends the grip to collect its peak. CYCLE_REST is only entered after a
                    // non-final cycle; the final cycle's peak is taken in COMPLETE instead.
                    var cycleResult = DynForceService.EndGripPhase();
                    AddMarker(DynEventType.GripEnd, $"GRIP_END_{_cycleIndex}", intVal: _cycleIndex, dblVal: cycleResult.peak);
                    _cycleResults.Add((_cycleIndex, cycleResult.peak));
                    TTS.SpeakFaF("dyn_uvolnete");
                    UpdateSemaphore(Color.FromRgb(0xF5, 0xF5, 0xF5),
                        $"Cyklus {_cycleIndex}: {cycleResult.peak:F1} kg", "Odpočinek", darkText: true);
                    UpdateCycleProgress();
                    break;

                case DynTestPhase.MVC_READY:
                    // Attempt number is one past the valid attempts, so a failed attempt is
                    // retried under the same number.
                    AddMarker(DynEventType.PhaseStart, $"MVC_READY_{_mvcAttempts.Count + 1}");
                    TTS.SpeakFaF("dyn_pripravte_maximum");
                    UpdateSemaphore(Color.FromRgb(0xE5, 0x39, 0x35), "Připravte se",
                        $"Maximum — Pokus {_mvcAttempts.Count + 1}/2");
                    txtExecHeader.Text = $"Vytrvalostní test — Maximum {_mvcAttempts.Count + 1}/2";
                    break;

                case DynTestPhase.MVC_GRIP:
                    AddMarker(DynEventType.GripStart, $"MVC_ATTEMPT_{_mvcAttempts.Count + 1}", intVal: _mvcAttempts.Count + 1);
                    TTS.SpeakFaF("dyn_maximalni_stisk");
                    DynForceService.BeginGripPhase();
                    UpdateSemaphore(Color.FromRgb(0x66, 0xBB, 0x6A), "0,0 kg", "STISKNĚTE co nejsilněji!");
                    break;

                case DynTestPhase.MVC_REST:
                    var mvcResult = DynForceService.EndGripPhase();
                    int attempt = _mvcAttempts.Count + 1;
                    AddMarker(DynEventType.MvcAttempt, $"MVC_{attempt}", intVal: attempt, dblVal: mvcResult.peak);

                    // Peaks below 2.0 kg are not kept as attempts; Tick_Rest decides whether to
                    // retry or stop.
                    if (mvcResult.peak < 2.0)
                    {
                        TTS.SpeakFaF("dyn_sila_nizka");
                        _mvcFailCount++;
                        // Will be handled in Tick_Rest
                    }
                    else
                    {
                        _mvcAttempts.Add(mvcResult.peak);
                        TTS.SpeakFaF("dyn_uvolnete");
                    }
                    UpdateSemaphore(Color.FromRgb(0xF5, 0xF5, 0xF5),
                        $"Pokus: {mvcResult.peak:F1} kg", "Odpočinek", darkText: true);
                    break;

                case DynTestPhase.MVC_CONFIRM:
                    // The best valid attempt becomes the MVC, and the zone is initialised from it
                    // with the value 5.
                    double mvc = _mvcAttempts.Count > 0 ? _mvcAttempts.Max() : 0;
                    DynForceService.SetMvc(mvc);
                    DynForceService.InitEnduranceZone(mvc, 5);
                    ShowScreen(gridEnduranceSettings);
                    txtSettingsMvc.Text = $"{mvc:F1}";
                    txtSettingsAttempts.Text = string.Join("    ",
                        _mvcAttempts.Select((a, i) => $"Pokus {i + 1}: {a:F1} kg"));
                    txtSettingsTarget.Text = $"{DynForceService.TargetForceKg:F1} kg";
                    txtSettingsWindow.Text = $"{DynForceService.GreenZoneLower:F1} — {DynForceService.GreenZoneUpper:F1} kg";

                    // Warns when the first two attempts differ by more than 20 % of the MVC. For
                    // 30 and 24 kg the ratio is 6/30 = 0.20, no warning; for 30 and 23 kg it is
                    // 0.233, warning and retry button.
                    if (_mvcAttempts.Count >= 2 && mvc > 0 && Math.Abs(_mvcAttempts[0] - _mvcAttempts[1]) / mvc > 0.2)
                    {
                        txtSettingsWarning.Text = "⚠ Velký rozdíl mezi pokusy (>20%) — doporučujeme zkusit znovu";
                        txtSettingsWarning.Visibility = Visibility.Visible;
                        btnSettingsRetry.Visibility = Visibility.Visible;
                    }
                    break;

                case DynTestPhase.ENDURANCE_READY:
                    AddMarker(DynEventType.PhaseStart, "ENDURANCE_READY");
                    TTS.SpeakFaF("dyn_pripravte_vydrz");
                    // Resets the hold timer flag so a repeated hold waits for a new green-zone
                    // entry.
                    _enduranceTimerStarted = false;
                    break;

                case DynTestPhase.ENDURANCE_HOLD:
                    AddMarker(DynEventType.EnduranceStart, "HOLD_START");
                    TTS.SpeakFaF("dyn_udrzujte_silu");
                    DynForceService.BeginEnduranceTracking();
                    break;

                case DynTestPhase.ENDURANCE_DONE:
                    AddMarker(DynEventType.TestEnd, $"ENDURANCE_DONE_{_terminationReason}");
                    TTS.SpeakFaF("dyn_test_dokoncen");
                    DynForceService.EndEnduranceTracking();
                    FinalizeAndSave();
                    break;

                case DynTestPhase.COMPLETE:
                    // The final strength grip reaches COMPLETE straight from CYCLE_GRIP, so its
                    // peak is collected here if a grip is still active.
                    if (DynForceService.IsGripActive)
                    {
                        var lastGrip = DynForceService.EndGripPhase();
                        AddMarker(DynEventType.GripEnd, $"GRIP_END_{_cycleIndex}", intVal: _cycleIndex, dblVal: lastGrip.peak);
                        _cycleResults.Add((_cycleIndex, lastGrip.peak));
                    }
                    AddMarker(DynEventType.TestEnd, "STRENGTH_COMPLETE");
                    TTS.SpeakFaF("dyn_test_dokoncen");
                    FinalizeAndSave();
                    break;

                case DynTestPhase.ERROR:
                    TTS.SpeakFaF("dyn_test_prerusen");
                    // An error still finalises, so recorded data and partial results are shown for
                    // saving or discarding.
                    FinalizeAndSave();
                    break;
            }
        }

        // ==================== UI Helpers ====================

        private void UpdateSemaphore(Color bg, string mainText, string subText, bool darkText = false)
        {
            // darkText selects grey text for the light rest card; otherwise white text with a
            // translucent white sub-line is used.
            semaphoreCard.Background = new SolidColorBrush(bg);
            txtSemaphoreMain.Text = mainText;
            txtSemaphoreSub.Text = subText;

            if (darkText)
            {
                txtSemaphoreMain.Foreground = new SolidColorBrush(Color.FromRgb(0x42, 0x42, 0x42));
                txtSemaphoreSub.Foreground = new SolidColorBrush(Color.FromRgb(0x78, 0x78, 0x78));
            }
            else
            {
                txtSemaphoreMain.Foreground = Brushes.White;
                txtSemaphoreSub.Foreground = new SolidColorBrush(Color.FromArgb(204, 255, 255, 255));
            }
        }

        /// <summary>
        /// Splits the bar into star-sized columns by the elapsed ratio. For 1.5 s of 3.0 s both
        /// columns get 0.5 and "1.5 s" remains; a zero duration gives an empty bar and no text.
        /// </summary>
        private void UpdateProgressBar(double elapsed, double duration)
        {
            double ratio = duration > 0 ? Math.Min(1.0, elapsed / duration) : 0;
            progressFilledCol.Width = new GridLength(ratio, GridUnitType.Star);
            progressEmptyCol.Width = new GridLength(1.0 - ratio, GridUnitType.Star);

            double remaining = Math.Max(0, duration - elapsed);
            txtProgressTime.Text = remaining > 0 ? $"{remaining:F1} s" : "";
        }

        private void SetProgressColor(Color c)
        {
            progressFill.Background = new SolidColorBrush(c);
        }

        // ==================== Phase Ticks ====================

        private void Tick_Warmup(TimeSpan elapsed)
        {
            // The first 3 s always pass, giving time for frames; after 2 s without signal a
            // warning shows early.
            if (elapsed.TotalSeconds < 3.0)
            {
                // Show status
                if (elapsed.TotalSeconds > 2.0 && !DynForceReader.IsReceiving)
                    txtSemaphoreMain.Text = "Žádný signál";
                return;
            }

            if (!DynForceReader.IsReceiving)
            {
                txtSemaphoreMain.Text = "Žádný signál — zkontrolujte připojení";
                // Without signal the warm-up waits up to 10 s from phase start before moving to
                // ERROR.
                if (elapsed.TotalSeconds >= 10.0) TransitionTo(DynTestPhase.ERROR);
                return;
            }

            // Same near-zero auto-tare rule as the setup screen, applied once when warm-up
            // succeeds.
            if (DynForceReader.LastRawForceKg < 0.5)
                DynForceReader.AutoTare(500);

            _cycleIndex = 1;
            _cycleResults.Clear();

            if (_testType == DYNType.Strength)
                TransitionTo(DynTestPhase.CYCLE_READY);
            else
                TransitionTo(DynTestPhase.MVC_READY);
        }

        private void Tick_Ready(TimeSpan elapsed)
        {
            double readyDur = 3.0;
            UpdateProgressBar(elapsed.TotalSeconds, readyDur);
            SetProgressColor(Color.FromRgb(0xE5, 0x39, 0x35));

            // Force above 2 kg during the ready phase only changes the hint text; the phase still
            // ends after 3 s.
            if (DynForceService.CurrentForceKg > 2.0)
                txtSemaphoreSub.Text = "Čekejte na zelenou!";

            if (elapsed.TotalSeconds >= readyDur)
            {
                if (_phase == DynTestPhase.CYCLE_READY) TransitionTo(DynTestPhase.CYCLE_COUNTDOWN);
                else TransitionTo(DynTestPhase.MVC_COUNTDOWN);
            }
        }

        private void Tick_Countdown(TimeSpan elapsed)
        {
            double countdownDur = 3.0;
            UpdateProgressBar(elapsed.TotalSeconds, countdownDur);
            SetProgressColor(Color.FromRgb(0xFF, 0xA7, 0x26));

            // Digit from the truncated elapsed seconds: 0–0.99 s gives 3, 1–1.99 s gives 2, 2–2.99
            // s gives 1; at 3.0 s it is 0, which is not spoken because the transition below fires.
            int countdown = 3 - (int)elapsed.TotalSeconds;
            if (countdown != _lastCountdownSecond && countdown >= 1 && countdown <= 3)
            {
                _lastCountdownSecond = countdown;
                TTS.SpeakFaF(countdown switch { 3 => "dyn_tri", 2 => "dyn_dva", _ => "dyn_jedna" });
                txtSemaphoreMain.Text = countdown.ToString();
                txtSemaphoreMain.FontSize = 120;
            }

            if (elapsed.TotalSeconds >= countdownDur)
            {
                // Restores the normal semaphore font size after the enlarged countdown digits.
                txtSemaphoreMain.FontSize = 52;
                if (_phase == DynTestPhase.CYCLE_COUNTDOWN) TransitionTo(DynTestPhase.CYCLE_GRIP);
                else if (_phase == DynTestPhase.MVC_COUNTDOWN) TransitionTo(DynTestPhase.MVC_GRIP);
                else TransitionTo(DynTestPhase.ENDURANCE_HOLD);
            }
        }

        private void Tick_Grip(TimeSpan elapsed)
        {
            // Grip durations are whole seconds from the service config, separate for MVC and
            // strength grips.
            int duration = _phase == DynTestPhase.MVC_GRIP
                ? DynForceService.Config.MvcGripDurationSec
                : DynForceService.Config.StrengthGripDurationSec;

            UpdateProgressBar(elapsed.TotalSeconds, duration);
            SetProgressColor(Color.FromRgb(0x66, 0xBB, 0x6A));

            if (elapsed.TotalSeconds >= duration)
            {
                if (_phase == DynTestPhase.CYCLE_GRIP)
                {
                    // The final cycle skips rest and goes straight to COMPLETE; e.g. with 3
                    // cycles, cycle 3 finishing ends the test.
                    if (_cycleIndex >= DynForceService.Config.StrengthCycleCount)
                        TransitionTo(DynTestPhase.COMPLETE);
                    else
                        TransitionTo(DynTestPhase.CYCLE_REST);
                }
                else
                {
                    TransitionTo(DynTestPhase.MVC_REST);
                }
            }
        }

        private void Tick_Rest(TimeSpan elapsed)
        {
            int duration = _phase == DynTestPhase.MVC_REST
                ? DynForceService.Config.MvcRestDurationSec
                : DynForceService.Config.StrengthRestDurationSec;

            UpdateProgressBar(elapsed.TotalSeconds, duration);
            SetProgressColor(Color.FromRgb(0x9E, 0x9E, 0x9E));

            // Remaining seconds are shown truncated: a 10 s rest at 3.4 s elapsed shows 7.
            int remaining = duration - (int)elapsed.TotalSeconds;
            txtSemaphoreSub.Text = $"Odpočinek — {remaining} s";

            if (elapsed.TotalSeconds >= duration)
            {
                if (_phase == DynTestPhase.CYCLE_REST)
                {
                    _cycleIndex++;
                    TransitionTo(DynTestPhase.CYCLE_READY);
                }
                else // MVC_REST
                {
                    // Two valid attempts go to confirmation first; otherwise three weak attempts
                    // end in ERROR, else another attempt starts. With peaks 1.5, 25, 1.0, 1.8 the
                    // fourth rest sees one valid attempt and three failures, so ERROR.
                    if (_mvcAttempts.Count >= 2)
                        TransitionTo(DynTestPhase.MVC_CONFIRM);
                    else if (_mvcFailCount >= 3)
                        TransitionTo(DynTestPhase.ERROR);
                    else
                        TransitionTo(DynTestPhase.MVC_READY);
                }
            }
        }

        private void Tick_EnduranceReady(TimeSpan elapsed)
        {
            // A fixed 5 s pause before the hold countdown begins.
            if (elapsed.TotalSeconds >= 5.0)
                TransitionTo(DynTestPhase.ENDURANCE_COUNTDOWN);
        }

        private void Tick_EnduranceHold(TimeSpan elapsed)
        {
            if (!_enduranceTimerStarted && DynForceService.IsInGreenZone)
            {
                _enduranceTimerStarted = true;
                _enduranceActualStart = DateTime.Now;
            }

            // Correction prompts are spoken only when the service signals one, which keeps timing
            // of prompts in the service.
            if (DynForceService.ShouldPlayCorrection(out string? msg))
                TTS.SpeakFaF(msg);

            // The service decides when the hold ends; any reason other than None is stored and
            // finalises via ENDURANCE_DONE.
            var termination = DynForceService.CheckEnduranceTermination();
            if (termination != EnduranceTerminationReason.None)
            {
                _terminationReason = termination;
                TransitionTo(DynTestPhase.ENDURANCE_DONE);
            }
        }

        // ==================== Cycle Progress ====================

        private void UpdateCycleProgress()
        {
            // Rebuilds the whole row each call: cycles before the current one, the current cycle
            // and later cycles get distinct dot colours.
            panelCycleProgress.Children.Clear();
            int totalCycles = DynForceService.Config.StrengthCycleCount;

            for (int i = 1; i <= totalCycles; i++)
            {
                var sp = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
                    Margin = new Thickness(8, 0, 8, 0) };

                var dot = new Ellipse
                {
                    Width = 12, Height = 12,
                    Fill = i < _cycleIndex ? new SolidColorBrush(Color.FromRgb(0x4C, 0xAF, 0x50))
                         : i == _cycleIndex ? new SolidColorBrush(Color.FromRgb(0x21, 0x96, 0xF3))
                         : new SolidColorBrush(Color.FromRgb(0xC8, 0xC8, 0xC8)),
                    Margin = new Thickness(0, 0, 6, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };
                sp.Children.Add(dot);

                // FirstOrDefault on the tuple list yields (0, 0) when no result exists, so cycles
                // without a recorded peak, or with a peak of 0, show the plain label.
                var cycleResult = _cycleResults.FirstOrDefault(r => r.index == i);
                string label = cycleResult.peakKg > 0 ? $"Cyklus {i}: {cycleResult.peakKg:F1} kg" : $"Cyklus {i}";
                sp.Children.Add(new TextBlock
                {
                    Text = label, FontSize = 13, VerticalAlignment = VerticalAlignment.Center,
                    Foreground = i <= _cycleIndex
                        ? new SolidColorBrush(Color.FromRgb(0x42, 0x42, 0x42))
                        : new SolidColorBrush(Color.FromRgb(0xB4, 0xB4, 0xB4))
                });

                panelCycleProgress.Children.Add(sp);
            }
        }

        /// <summary>
        /// Timestamps are seconds since _recordingStart, so they line up with the recorded force
        /// samples started in WARMUP.
        /// </summary>
        private void AddMarker(DynEventType type, string label, int? intVal = null, double? dblVal = null)
        {
            _events.Add(new DynEvent
            {
                TimeSeconds = (DateTime.Now - _recordingStart).TotalSeconds,
                Type = type,
                Label = label,
                IntValue = intVal,
                DoubleValue = dblVal
            });
        }

        // ==================== Reconnection ====================

        private bool IsActivePhase() =>
            _phase == DynTestPhase.CYCLE_GRIP || _phase == DynTestPhase.MVC_GRIP || _phase == DynTestPhase.ENDURANCE_HOLD;

        /// <summary>
        /// Saves how far into the phase the loss occurred so the phase can resume from there, and
        /// logs the loss as an event.
        /// </summary>
        private void BeginReconnection()
        {
            _isPaused = true;
            _disconnectTime = DateTime.Now;
            _pausedElapsed = DateTime.Now - _phaseStartTime;
            AddMarker(DynEventType.DeviceDisconnect, "SIGNAL_LOST");
            gridReconnect.Visibility = Visibility.Visible;
        }

        private void UpdateReconnection()
        {
            if (DynForceReader.IsReceiving)
            {
                _isPaused = false;
                // Shifts the phase start by the outage, so a grip paused 2.5 s in resumes at 2.5 s
                // regardless of how long the signal was gone.
                _phaseStartTime = DateTime.Now - _pausedElapsed;
                AddMarker(DynEventType.DeviceReconnect, "SIGNAL_RESTORED");
                gridReconnect.Visibility = Visibility.Collapsed;
            }
            else
            {
                double elapsed = (DateTime.Now - _disconnectTime).TotalSeconds;
                // Countdown text uses truncated seconds, e.g. 3.7 s since loss shows 7.
                txtReconnectCountdown.Text = $"{10 - (int)elapsed}";
                // After 10 s without frames the overlay is hidden and the test goes to ERROR,
                // which finalises the partial data.
                if (elapsed >= 10.0)
                {
                    _isPaused = false;
                    gridReconnect.Visibility = Visibility.Collapsed;
                    TransitionTo(DynTestPhase.ERROR);
                }
            }
        }

        // ==================== Results ====================

        private void FinalizeAndSave()
        {
            // Stops the timer first so no tick runs during or after finalisation, then takes the
            // recorded samples and ends full-stream saving.
            _timer.Stop();
            var forceSamples = DynForceReader.StopRecording();
            BTDevice.IsRecording = false; // Stop saving full BLE stream

            var rawData = new DynRawData
            {
                Hand = _hand,
                HandlePositionMm = _handlePositionMm,
                TestType = _testType,
                StartTime = _recordingStart,
                EndTime = DateTime.Now,
                SoftwareTare = 0.0,
                Firmware = DynForceReader.DeviceMeta.ContainsKey(0) ? DynForceReader.DeviceMeta[0].ToString() : "",
                DeviceMeta = new Dictionary<int, int>(DynForceReader.DeviceMeta),
                ForceSamples = forceSamples,
                Events = _events
            };

            DynTestResults results;
            if (_testType == DYNType.Strength)
            {
                // Strength results come from the raw data and config; endurance results
                // additionally take the MVC, valid attempts, target, window and the service's live
                // on-target and scored-time values.
                results = DynAnalysis.ComputeStrengthResults(rawData, DynForceService.Config);
            }
            else
            {
                results = DynAnalysis.ComputeEnduranceResults(
                    rawData,
                    DynForceService.MvcKg,
                    _mvcAttempts.ToList(),
                    DynForceService.TargetForceKg,
                    DynForceService.Config.EnduranceWindowPct,
                    DynForceService.TimeOnTargetPct,
                    DynForceService.ScoredTimeSec);
            }

            // Error rate over all frames, e.g. 5 errors and 995 valid give 0.005; no frames gives
            // 0 rather than dividing by zero.
            long totalCrcFrames = DynForceReader.CrcErrorCount + DynForceReader.ValidFrameCount;
            results.CrcErrorRate = totalCrcFrames > 0
                ? (double)DynForceReader.CrcErrorCount / totalCrcFrames : 0;

            ShowResultsPreview(results, rawData);
        }

        private void ShowResultsPreview(DynTestResults results, DynRawData rawData)
        {
            ShowScreen(gridResults);
            // Raw data and results are stored in the grid's Tag as a two-item array for
            // SaveMeasurement to pick up.
            gridResults.Tag = new object[] { rawData, results };
            panelResultsContent.Children.Clear();

            if (_testType == DYNType.Strength)
                BuildStrengthResults(results);
            else
                BuildEnduranceResults(results);
        }

        /// <summary>
        /// Shows mean peak as the headline, best peak and CV below, a warning line when CV exceeds
        /// 15, a per-cycle table, then hand and duration.
        /// </summary>
        private void BuildStrengthResults(DynTestResults r)
        {
            txtResultsTitle.Text = "Výsledky — Maximální síla";

            var peakCard = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(0xF5, 0xF5, 0xF5)),
                CornerRadius = new CornerRadius(8), Padding = new Thickness(16),
                Margin = new Thickness(0, 0, 0, 12)
            };
            var peakSp = new StackPanel();
            peakSp.Children.Add(new TextBlock
            {
                Text = $"{r.MeanPeakForceKg:F1} kg", FontSize = 32, FontWeight = FontWeights.Bold
            });
            peakSp.Children.Add(new TextBlock
            {
                Text = "Průměrná maximální síla", FontSize = 13,
                Foreground = new SolidColorBrush(Color.FromRgb(0x78, 0x78, 0x78)),
                Margin = new Thickness(0, 0, 0, 12)
            });

            var metrics = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            metrics.Children.Add(MakeMetric($"{r.MaxPeakForceKg:F1} kg", "Nejlepší"));
            // CV colour bands: under 10 green, 10 to under 15 orange, 15 and above red.
            var cvBrush = r.CoefficientOfVariation < 10 ? Brushes.Green
                : r.CoefficientOfVariation < 15 ? Brushes.Orange : Brushes.Red;
            metrics.Children.Add(MakeMetric($"{r.CoefficientOfVariation:F1} %", "CV", cvBrush));
            peakSp.Children.Add(metrics);
            peakCard.Child = peakSp;
            panelResultsContent.Children.Add(peakCard);

            if (r.CoefficientOfVariation > 15)
            {
                panelResultsContent.Children.Add(new TextBlock
                {
                    Text = "Snížená reprodukovatelnost (CV > 15%)",
                    Foreground = new SolidColorBrush(Color.FromRgb(0xEF, 0x6C, 0x00)),
                    FontSize = 13, Margin = new Thickness(0, 0, 0, 12)
                });
            }

            // Cycles table
            if (r.Cycles != null && r.Cycles.Count > 0)
            {
                var table = new Grid { Margin = new Thickness(0, 0, 0, 12) };
                table.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });
                table.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                table.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                // Row 0 is the header, cycle rows follow from 1, and the mean row at Count + 1
                // reuses header styling.
                AddTableRow(table, 0, "Cyklus", "Max (kg)", "Čas (ms)", isHeader: true);
                for (int i = 0; i < r.Cycles.Count; i++)
                {
                    var c = r.Cycles[i];
                    AddTableRow(table, i + 1, $"{c.CycleIndex}", $"{c.PeakForceKg:F1}", $"{c.TimeToPeakMs}");
                }
                AddTableRow(table, r.Cycles.Count + 1, "Průměr", $"{r.MeanPeakForceKg:F1}", "—", isHeader: true);
                panelResultsContent.Children.Add(table);
            }

            AddResultFooter("Ruka: " + (_hand == DynHand.Left ? "Levá" : "Pravá"),
                $"Trvání: {r.TotalDurationSec:F1} s");
        }

        /// <summary>
        /// Shows hold time as the headline, MVC, target and on-target share, a key-value card, an
        /// optional force histogram, then hand and MVC.
        /// </summary>
        private void BuildEnduranceResults(DynTestResults r)
        {
            txtResultsTitle.Text = "Výsledky — Vytrvalostní test";

            var timeCard = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(0xF5, 0xF5, 0xF5)),
                CornerRadius = new CornerRadius(8), Padding = new Thickness(16),
                Margin = new Thickness(0, 0, 0, 12)
            };
            var timeSp = new StackPanel();
            timeSp.Children.Add(new TextBlock
            {
                Text = $"{r.EnduranceTimeSec:F1} s", FontSize = 32, FontWeight = FontWeights.Bold
            });
            timeSp.Children.Add(new TextBlock
            {
                Text = "Doba výdrže", FontSize = 13,
                Foreground = new SolidColorBrush(Color.FromRgb(0x78, 0x78, 0x78)),
                Margin = new Thickness(0, 0, 0, 12)
            });

            var metrics = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            metrics.Children.Add(MakeMetric($"{r.MvcForceKg:F1} kg", "MVC"));
            metrics.Children.Add(MakeMetric($"{r.TargetForceKg:F1} kg", "Cíl"));
            // On-target colour bands: above 80 % green, 60–80 % orange, below 60 % red.
            var otBrush = r.TimeOnTargetPct > 80 ? Brushes.Green
                : r.TimeOnTargetPct >= 60 ? Brushes.Orange : Brushes.Red;
            metrics.Children.Add(MakeMetric($"{r.TimeOnTargetPct:F0} %", "Na cíli", otBrush));
            timeSp.Children.Add(metrics);
            timeCard.Child = timeSp;
            panelResultsContent.Children.Add(timeCard);

            // Key-value
            var kvCard = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(0xFA, 0xFA, 0xFA)),
                CornerRadius = new CornerRadius(8), Padding = new Thickness(16),
                Margin = new Thickness(0, 0, 0, 12)
            };
            var kvSp = new StackPanel();
            AddKeyValue(kvSp, "Scored time", $"{r.ScoredTimeSec:F1} s");
            AddKeyValue(kvSp, "Úbytek", $"{r.FatigueIndex:F3} kg/s");
            AddKeyValue(kvSp, "Práce (AUC)", $"{r.IntegratedWork:F0} kg·s");
            // Shown as the valid share, e.g. an error rate of 0.005 prints 99.5 %.
            AddKeyValue(kvSp, "CRC kvalita", $"{(1 - r.CrcErrorRate) * 100:F1} %");
            kvCard.Child = kvSp;
            panelResultsContent.Children.Add(kvCard);

            // Amplitude histogram
            if (r.AmplitudeDistribution != null && r.AmplitudeDistribution.Count > 0)
            {
                var histCard = new Border
                {
                    Background = new SolidColorBrush(Color.FromRgb(0xFA, 0xFA, 0xFA)),
                    CornerRadius = new CornerRadius(8), Padding = new Thickness(16, 12, 16, 8),
                    Margin = new Thickness(0, 0, 0, 12)
                };
                var histSp = new StackPanel();
                histSp.Children.Add(new TextBlock
                {
                    Text = "Distribuce síly", FontSize = 13, FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(0, 0, 0, 6)
                });

                // Starts at 1 so the bar-height division is safe even when every bin is empty.
                int maxCount = 1;
                foreach (var bin in r.AmplitudeDistribution)
                    if (bin.Count > maxCount) maxCount = bin.Count;

                double barH = 60;
                // Target band for colouring bins is the target ± MVC × window %, falling back to 5
                // % when no window is set; MVC 40 kg and 5 % give ±2 kg.
                double tLow = r.TargetForceKg - r.MvcForceKg * (r.TargetWindowPct > 0 ? r.TargetWindowPct : 5) / 100;
                double tHigh = r.TargetForceKg + r.MvcForceKg * (r.TargetWindowPct > 0 ? r.TargetWindowPct : 5) / 100;

                var barGrid = new Grid { Height = barH };
                for (int i = 0; i < r.AmplitudeDistribution.Count; i++)
                    barGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                for (int i = 0; i < r.AmplitudeDistribution.Count; i++)
                {
                    var bin = r.AmplitudeDistribution[i];
                    // Bars scale to the fullest bin: a bin with half the maximum count gets 30 of
                    // 60 px, and empty bins still get 1 px.
                    double fillH = (double)bin.Count / maxCount * barH;
                    bool inTarget = bin.BinCenter >= tLow && bin.BinCenter <= tHigh;
                    var bar = new Border
                    {
                        Height = Math.Max(1, fillH),
                        VerticalAlignment = VerticalAlignment.Bottom,
                        Background = inTarget
                            ? new SolidColorBrush(Color.FromRgb(0x66, 0xBB, 0x6A))
                            : new SolidColorBrush(Color.FromRgb(0xBD, 0xBD, 0xBD)),
                        Margin = new Thickness(1, 0, 1, 0),
                        CornerRadius = new CornerRadius(2, 2, 0, 0)
                    };
                    Grid.SetColumn(bar, i);
                    barGrid.Children.Add(bar);
                }
                histSp.Children.Add(barGrid);

                var bins = r.AmplitudeDistribution;
                // The caption gives the first and last bin centres, which relies on the bins being
                // in ascending order.
                histSp.Children.Add(new TextBlock
                {
                    Text = $"{bins[0].BinCenter:F0} — {bins[^1].BinCenter:F0} kg",
                    FontSize = 10,
                    Foreground = new SolidColorBrush(Color.FromRgb(0x96, 0x96, 0x96)),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    Margin = new Thickness(0, 2, 0, 0)
                });
                histCard.Child = histSp;
                panelResultsContent.Children.Add(histCard);
            }

            AddResultFooter("Ruka: " + (_hand == DynHand.Left ? "Levá" : "Pravá"), $"MVC: {r.MvcForceKg:F1} kg");
        }

        // ==================== Results Helpers ====================

        private StackPanel MakeMetric(string value, string label, Brush valueBrush = null)
        {
            // A value above a grey label; the optional brush colours only the value.
            var sp = new StackPanel { Margin = new Thickness(0, 0, 24, 0) };
            var valueTb = new TextBlock { Text = value, FontWeight = FontWeights.SemiBold, FontSize = 15 };
            if (valueBrush != null)
                valueTb.Foreground = valueBrush;
            sp.Children.Add(valueTb);
            sp.Children.Add(new TextBlock { Text = label, FontSize = 12,
                Foreground = new SolidColorBrush(Color.FromRgb(0x78, 0x78, 0x78)) });
            return sp;
        }

        /// <summary>
        /// Adds one auto-height row; odd data rows get a light background and even ones stay
        /// transparent, while header rows use their own shade.
        /// </summary>
        private void AddTableRow(Grid table, int row, string c1, string c2, string c3, bool isHeader = false)
        {
            table.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            FontWeight weight = isHeader ? FontWeights.SemiBold : FontWeights.Normal;
            SolidColorBrush bg = isHeader
                ? new SolidColorBrush(Color.FromRgb(0xF5, 0xF5, 0xF5))
                : (row % 2 == 0 ? Brushes.Transparent : new SolidColorBrush(Color.FromRgb(0xFA, 0xFA, 0xFA)));

            void AddCell(int col, string text, HorizontalAlignment align)
            {
                var cell = new Border { Background = bg, Padding = new Thickness(8, 4, 8, 4) };
                cell.Child = new TextBlock { Text = text, FontWeight = weight, FontSize = 13, HorizontalAlignment = align };
                Grid.SetRow(cell, row);
                Grid.SetColumn(cell, col);
                table.Children.Add(cell);
            }

            AddCell(0, c1, HorizontalAlignment.Center);
            AddCell(1, c2, HorizontalAlignment.Right);
            AddCell(2, c3, HorizontalAlignment.Right);
        }

        /// <summary>
        /// DockPanel gives the value the right edge and lets the key fill the rest.
        /// </summary>
        private void AddKeyValue(StackPanel panel, string key, string value)
        {
            var dock = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
            dock.Children.Add(new TextBlock { Text = key, FontSize = 13 });
            var valTb = new TextBlock { Text = value, FontSize = 13, FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            DockPanel.SetDock(valTb, Dock.Right);
            dock.Children.Add(valTb);
            panel.Children.Add(dock);
        }

        private void AddResultFooter(string left, string right)
        {
            var dock = new DockPanel { Margin = new Thickness(0, 4, 0, 0) };
            dock.Children.Add(new TextBlock { Text = left, FontSize = 13,
                Foreground = new SolidColorBrush(Color.FromRgb(0x78, 0x78, 0x78)) });
            var rTb = new TextBlock { Text = right, FontSize = 13,
                Foreground = new SolidColorBrush(Color.FromRgb(0x78, 0x78, 0x78)),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            DockPanel.SetDock(rTb, Dock.Right);
            dock.Children.Add(rTb);
            panelResultsContent.Children.Add(dock);
        }

        // ==================== Save / Discard ====================

        private async System.Threading.Tasks.Task SaveMeasurement()
        {
            // Without a stored preview nothing is saved, but the stream is still shut down.
            if (gridResults.Tag is object[] data && data.Length == 2)
            {
                DynRawData raw = (DynRawData)data[0];
                DynTestResults results = (DynTestResults)data[1];
                // The refresh callback runs only when a session was returned.
                var session = await Model.Sessions.AddNewDynAndUpdate(_testType, _hand, _handlePositionMm, raw, results);
                if (session != null && _refreshAction != null)
                    await _refreshAction(session);
            }
            Cleanup();
        }

        private void DiscardAndClose()
        {
            // Ends recording and drops its samples, since nothing is kept on discard.
            DynForceReader.StopRecording();
            BTDevice.IsRecording = false; // Stop saving full BLE stream
            Cleanup();
            Dialogs.Clear();
        }

        private void Cleanup()
        {
            // Null-conditional stop because Cleanup is reachable from every exit path; the device
            // stream is stopped in every case.
            _timer?.Stop();
            BTDevice.StopStreamingData();
        }
    }
}
