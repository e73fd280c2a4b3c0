/*
 * Displays the heart-rate-variability results of one stored measurement inside a WPF user control
 * and runs the actions offered for it. SetData is the entry point. It stores the measurement and
 * its parsed results in the fields m and results, updates the signal-quality badge, and fills one
 * of three layouts chosen by the measurement's analysis type. The print, ECG, text-report,
 * recalculation and delete handlers all read those two fields, and most of them do nothing until
 * SetData has set them. Recalculation clears the results saved in the database and sets the static
 * Dirty flag, so that the next SetData call for the same measurement redraws it instead of
 * returning early.
 */
using MaterialDesignThemes.Wpf;
using JalneLor.Analysis;
using JalneLor.Analysis.Ecg;
using JalneLor.Components.Ewing;
using JalneLor.Components.HRV;
using JalneLor.Helpers;
using JalneLor.Model;
using JalneLor.ReportsV2;
using JalneLor.ReportsV2.Trendy;
using JalneLor.Windows;
using OxyPlot;
using OxyPlot.Series;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Printing;
using PageOrientation = System.Printing.PageOrientation;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.JavaScript;
using System.Runtime.InteropServices.Marshalling;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace JalneLor.Components
{
    /// <summary>
    /// Interaction logic for HeartPanel1.xaml
    /// </summary>
    public partial class HeartPanel1 : UserControl
    {
        /// <summary>
        /// The measurement currently shown. It is replaced only in SetData, and every action in
        /// this control works on it.
        /// </summary>
        private HRPMeasurement? m;
        /// <summary>
        /// Results read from m by GetResults&lt;HRVResults&gt; in SetData. This is null when m is
        /// null or has no stored results, and every report and window action checks for it.
        /// </summary>
        private HRVResults? results;

        /// <summary>
        /// Colours passed to the per-phase panels. b1, b2 and b3 go to the first, second and third
        /// orthostatic phases and to the EW1 and EW2 panels. e3 goes only to the EW3 panel.
        /// </summary>
        static SolidColorBrush b1 = Brushes.OrangeRed;
        static SolidColorBrush b2 = Brushes.BlueViolet;
        static SolidColorBrush b3 = Brushes.DarkOrange;
        static SolidColorBrush e3 = Brushes.LightSeaGreen;



        /// <summary>
        /// The results grid stays hidden and transparent until SetData has results to show. Both
        /// spectrum series use spline interpolation.
        /// </summary>
        public HeartPanel1()
        {
            InitializeComponent();
            gridResults.Visibility = Visibility.Hidden;
            gridResults.Background = Brushes.Transparent;
            seriesSpectrumLF.InterpolationAlgorithm = InterpolationAlgorithms.CanonicalSpline;
            seriesSpectrumHF.InterpolationAlgorithm = InterpolationAlgorithms.CanonicalSpline;
        }
        public void Clear() { }
        /// <summary>
        /// Async callback that btnRecalc_Click runs after clearing the stored results. When it is
        /// null, the handler calls Sessions.LoadHRV_PPG instead.
        /// </summary>
        internal Func<Session, System.Threading.Tasks.Task>? Refresh { get; set; }

        /// <summary>
        /// Background of the quality badge for each verdict. The tuple switch in UpdateQualityBadge
        /// chooses one of the three.
        /// </summary>
        static readonly Brush BadgeOk = new SolidColorBrush(Color.FromRgb(0x4C, 0xAF, 0x50)); // zelená
        static readonly Brush BadgeDegraded = new SolidColorBrush(Color.FromRgb(0xFF, 0x98, 0x00)); // oranžová
        static readonly Brush BadgeUnusable = new SolidColorBrush(Color.FromRgb(0xE5, 0x39, 0x35)); // červená

        /// <summary>
        /// Foregrounds for the three quality indicator icons, chosen by Grade.
        /// </summary>
        static readonly Brush IndOk = new SolidColorBrush(Color.FromRgb(0xC8, 0xE6, 0xC9));
        static readonly Brush IndWarn = new SolidColorBrush(Color.FromRgb(0xFF, 0xE0, 0x82));
        static readonly Brush IndBad = new SolidColorBrush(Color.FromRgb(0xFF, 0x8A, 0x80));

        /// <summary>
        /// Maps a "bigger is worse" value onto three bands: below warn is ok, from warn up to bad
        /// is a warning, and bad or above is bad. For example, with warn 0.10 and bad 0.50, a value
        /// of 0.30 gets IndWarn and 0.50 gets IndBad.
        /// </summary>
        static Brush Grade(double value, double warn, double bad) => value < warn ? IndOk : value < bad ? IndWarn : IndBad;

        /// <summary>
        /// Builds the quality badge from every result segment that has a Quality object. The badge
        /// is collapsed when no segment has one, including when results is null.
        /// </summary>
        void UpdateQualityBadge()
        {
            var quals = results?.Segments?.Where(s => s.Quality != null).ToList();
            if (quals == null || quals.Count == 0) { badgeQuality.Visibility = Visibility.Collapsed; return; }

            // Picks the segment whose Verdict has the highest numeric enum value.
            // OrderByDescending is stable, so on a tie the earliest segment wins. That segment
            // decides the icon, the colour and the first tooltip line.
            var q = quals.OrderByDescending(s => (int)s.Quality.Verdict).First().Quality;

            (icoVerdict.Kind, badgeQuality.Background) = q.Verdict switch
            {
                EcgVerdict.Ok => (PackIconKind.CheckCircle, BadgeOk),
                EcgVerdict.Degraded => (PackIconKind.AlertCircle, BadgeDegraded),
                _ => (PackIconKind.CloseCircle, BadgeUnusable),
            };

            // indikátory: nejhorší segment pro každé měření
            double worstUsable = quals.Max(s => 1.0 - s.Quality.UsableFrac);
            // Each indicator uses the worst value over all segments. UsableFrac is inverted first
            // so that, like the other two, a bigger value means worse. For example, UsableFrac
            // 0.85 gives 0.15, which falls in the warning band between 0.10 and 0.50.
            double worstRejected = quals.Max(s => s.Quality.RejectedFrac);
            double worstCorrected = quals.Max(s => s.Quality.CorrectedFrac);
            icoSignal.Foreground = Grade(worstUsable, 0.10, 0.50);
            icoBeats.Foreground = Grade(worstRejected, 0.15, 0.40);
            icoRhythm.Foreground = Grade(worstCorrected, 0.05, 0.15);

            // The tooltip lists the overall verdict, then one block per segment with its reasons
            // and metrics. Percentages are formatted with P0, so 0.123 prints as 12 %. A segment
            // with an empty label is shown under a generic name.
            var sb = new StringBuilder();
            sb.AppendLine($"Kvalita signálu: {q.VerdictText}");
            sb.AppendLine();
            foreach (var s in quals)
            {
                var ql = s.Quality;
                sb.AppendLine($"{(string.IsNullOrEmpty(s.Label) ? "záznam" : s.Label)}: {ql.VerdictText}");
                if (ql.Reasons.Count > 0) sb.AppendLine("  " + string.Join("; ", ql.Reasons));
                sb.AppendLine($"  ∿ signál: použitelných {ql.UsableFrac:P0} záznamu");
                sb.AppendLine($"  ♥ detekce: zamítnuto {ql.RejectedFrac:P0} kandidátů, {ql.NnCount} NN intervalů");
                sb.AppendLine($"  ♩ rytmus: korigováno {ql.CorrectedFrac:P0} intervalů, CV RR {ql.RrCv:P0}");
                sb.AppendLine($"  brum {ql.MainsHz:F1} Hz");
            }
            // The engine name is taken only from the first segment with quality data, on the basis
            // that the whole tooltip shares it.
            sb.Append($"engine {quals[0].Quality.Engine}");
            badgeQuality.ToolTip = sb.ToString();
            badgeQuality.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Forces a fresh analysis of the current measurement. The button is disabled and a wait
        /// cursor is shown until the finally block restores both, even after an error.
        /// </summary>
        private async void btnRecalc_Click(object sender, RoutedEventArgs e)
        {
            if (m == null) return;
            btnRecalc.IsEnabled = false;
            Mouse.OverrideCursor = Cursors.Wait;


            try
            {
                // Sets Results to null on a freshly loaded database entity so the stored analysis
                // is discarded. If the record no longer exists, the refresh still runs.
                using var db = DB.GetModel();
                var rec = await db.HRPMeasurements.FindAsync(m.Id);
                if (rec != null)
                {
                    rec.Results = null;
                    await db.SaveChangesAsync();    
                }
                // Without Dirty set, SetData would return early for the same measurement Id and
                // keep showing the old results after the refresh.
                Dirty = true;
                if (Refresh != null)
                    await Refresh(Sessions.Session);
                else
                    await Sessions.LoadHRV_PPG(Sessions.Session);
            }
            catch (Exception ex)
            {
                // The exception is logged and not rethrown. Because this is an async void handler,
                // an exception that escaped would not be awaited by anyone.
                Errors.Log("Přepočet HRV selhal: " + ex.Message,ex);
            }
            finally
            {
                Mouse.OverrideCursor = null;
                btnRecalc.IsEnabled = true;
            }
        }
        /// <summary>
        /// Static, so it is shared by every HeartPanel1 instance. SetData clears it when it reloads
        /// a measurement with the same Id.
        /// </summary>
        public static bool Dirty = false;
        /// <summary>
        /// Renders a measurement, or clears the view when data is null.
        /// </summary>
        internal void SetData(HRPMeasurement? data)
        {
            // When the Id matches the current measurement and Dirty is false, nothing is redrawn.
            // When Dirty is true, it is reset and the same measurement is rendered again. Two
            // nulls compare equal, so passing null while nothing is shown also returns early.
            if (data?.Id == m?.Id) if (Dirty == false) return; else Dirty = false;
            m = data;
            results = data?.GetResults<HRVResults>();
            UpdateQualityBadge();
            if (data != null && results == null)
            {
                // When a measurement has no results, the panel shows its time together with the
                // error recorded in Sessions.AnalysisErrors for its Id, or a generic message if no
                // error was recorded.
                var reason = Model.Sessions.AnalysisErrors.TryGetValue(data.Id, out var e) ? e : "výsledky nejsou k dispozici";
                txtNoResultsDetail.Text = $"{data.Time:d. M. yyyy H:mm} — {reason}";
                panelNoResults.Visibility = Visibility.Visible;
            }
            else panelNoResults.Visibility = Visibility.Collapsed;
            if (results != null)
            {
                txtTPlabel.Visibility = Visibility.Collapsed;
                gridResults.Visibility = Visibility.Visible;
                gridResults.Background = Brushes.White;

                // The scatter series are cleared before the layout switch because each branch
                // fills only some of them. Without this, points from the previous measurement
                // would remain in series that the new one does not use.
                seriesScatter.ItemsSource = null;
                seriesScatter2.ItemsSource = null;
                seriesScatter3.ItemsSource = null;
                seriesScatter4.ItemsSource = null;
                // Each analysis type shows its own set of grids. Types not listed hide the results
                // grid entirely.
                switch (m.Analysis)
                {
                    case HRPDefaultAnalysis.HRV_SHORT:
                    case HRPDefaultAnalysis.HRV_LONG:
                        gridTopTD.Visibility = Visibility.Visible;
                        gridTopCTP.Visibility = Visibility.Collapsed;
                        gridSimple.Visibility = Visibility.Visible;
                        gridEw.Visibility = Visibility.Collapsed;
                        gridOrto.Visibility = Visibility.Collapsed;

                        // Short and long HRV show only the first segment.
                        var seg = results.Segments.FirstOrDefault();

                        txtHR.Text = $"{seg?.HR:F0}{seg?.Suffix()}";
                        txtHF.Text = $"{seg?.HF:F0}";

                        txtLF.Text = $"{seg?.LF:F0}";
                        txtHF1.Text = $"{seg?.HF:F0}";
                        txtLF1.Text = $"{seg?.LF:F0}";
                        txtLFHF.Text = $"{seg?.Ratio_LF_HF:F1}";
                        txtSDNN.Text = $"{seg?.SDNN:F1}";
                        txtRMSSD.Text = $"{seg?.RMSSD:F1}";
                        // The total shown here is the sum of LF and HF, with a missing segment
                        // counted as 0.
                        txtTP.Text = $"{(seg?.LF ?? 0) + (seg?.HF ?? 0):F0}";
                        txtTP.Visibility = Visibility.Visible;
                        txtTPlabel.Visibility = Visibility.Visible;
                        txtLF1.Visibility = Visibility.Visible; txtHF1.Visibility = Visibility.Visible; ; txtHFL.Visibility = Visibility.Visible; txtLFL.Visibility = Visibility.Visible;
                        txtNN50.Text = $"{seg?.NN50:F1} %";
                        txtNN20.Text = $"{seg?.NN20:F1} %";

                        // The Poincaré plot uses the same range on both axes, and the centre line
                        // runs from (min, min) to (max, max). This keeps the plot square and its
                        // identity line diagonal.
                        var (dp, min, max) = BTHrvTest.GetPoincarePlot(seg);
                        seriesScatter.ItemsSource = dp;
                        seriesCenterline.ItemsSource = new List<DataPoint>
                        {
                            new DataPoint(min, min),
                            new DataPoint(max, max)
                        };
                        pAxisX.Minimum = pAxisY.Minimum = min;
                        pAxisX.Maximum = pAxisY.Maximum = max;
                        // Each beat becomes a point at Position divided by 1000 against its
                        // instantaneous rate. For example, Position 12500 with iHR 72 plots at
                        // (12.5, 72).
                        seriesHR.ItemsSource = seg.HeartBeats.Select(x => new DataPoint(x.Position / 1000.0, x.iHR)).ToList();
                        // The heart-rate axis is padded to 90 % of the lowest and 110 % of the
                        // highest rate. For example, a range of 60 to 100 becomes 54 to 110.
                        pAxisY2.Minimum = seg.HeartBeats.Min(x => x.iHR) * 0.9;
                        pAxisY2.Maximum = seg.HeartBeats.Max(x => x.iHR) * 1.10;
                        // The LF and HF curves come from the segment's heat map via
                        // BTHrvSpectral.GetSpectrogram and are drawn with splines.
                        var (lfi, hfi) = BTHrvSpectral.GetSpectrogram(seg.GetHeatMap(), seg);

                        seriesLF2.InterpolationAlgorithm = InterpolationAlgorithms.CanonicalSpline;
                        seriesHF2.InterpolationAlgorithm = InterpolationAlgorithms.CanonicalSpline;
                        seriesLF2.ItemsSource = lfi;
                        seriesHF2.ItemsSource = hfi;
                        plot_Poincare.InvalidatePlot(true);
                        plot_HR.InvalidatePlot(true);
                        break;
                    // For this analysis type, the headline values come from the combined results
                    // rather than from a single segment.
                    case HRPDefaultAnalysis.HRV_L_S_L:
                        gridTopTD.Visibility = Visibility.Collapsed;
                        gridTopCTP.Visibility = Visibility.Visible;
                        gridSimple.Visibility = Visibility.Collapsed;
                        gridEw.Visibility = Visibility.Collapsed;
                        gridOrto.Visibility = Visibility.Visible;
                        txtTP.Visibility = Visibility.Collapsed;


                        txtHR.Text = $"{results?.HR:F0}{results?.Suffix()}";
                        txtSDNN.Text = $"{results?.SDNN:F1}";
                        txtRMSSD.Text = $"{results?.RMSSD:F1}";
                        txtNN50.Text = $"{results?.NN50:F1} %";
                        txtNN20.Text = $"{results?.NN20:F1} %";
                        txtCTP.Text = $"{results.CumulativeTotalPower:F0}";
                        // pmin and pmax start at the opposite extremes so that the first segment's
                        // range replaces them. The combined range then covers every segment,
                        // including any beyond the third.
                        var pmin = double.MaxValue;
                        var pmax = double.MinValue;
                        for (int i = 0; i < results.Segments.Count; i++)
                        {
                            var s = results.Segments[i];
                            var (pp, min1, max1) = BTHrvTest.GetPoincarePlot(s);
                            pmin = Math.Min(pmin, min1);
                            pmax = Math.Max(pmax, max1);
                            // Only segments 0, 1 and 2 get a scatter series and a phase panel,
                            // labelled I., II. and III. with b1, b2 and b3. Any further segments
                            // only widen the axis range.
                            switch (i)
                            {
                                case 0:
                                    seriesScatterb.ItemsSource = pp;
                                    orto1.Update(results, s, "I.", b1);
                                    break;
                                case 1:
                                    seriesScatter2b.ItemsSource = pp;
                                    orto2.Update(results, s, "II.", b2);
                                    break;
                                case 2:
                                    seriesScatter3b.ItemsSource = pp;
                                    orto3.Update(results, s, "III.", b3);
                                    break;
                            }
                        }
                        pAxisXb.Minimum = pAxisYb.Minimum = pmin;
                        pAxisXb.Maximum = pAxisYb.Maximum = pmax;
                        seriesCenterlineb.ItemsSource = new List<DataPoint>
                        {
                            new DataPoint(pmin, pmin),
                            new DataPoint(pmax, pmax)
                        };
                        plot_Poincare2.InvalidatePlot(true);
                        break;
                    // The Ewing layout shows the overall values and up to three test panels.
                    case HRPDefaultAnalysis.HRV_Ewing:
                        gridTopTD.Visibility = Visibility.Visible;
                        gridTopCTP.Visibility = Visibility.Collapsed;
                        gridSimple.Visibility = Visibility.Collapsed;
                        gridOrto.Visibility = Visibility.Collapsed;
                        gridEw.Visibility = Visibility.Visible;
                        txtTP.Visibility = Visibility.Collapsed;
                        txtLF1.Visibility = Visibility.Collapsed; txtHF1.Visibility = Visibility.Collapsed; ; txtHFL.Visibility = Visibility.Collapsed; txtLFL.Visibility = Visibility.Collapsed;
                        txtHR.Text = $"{results?.HR:F0}{results?.Suffix()}";
                        txtSDNN.Text = $"{results?.SDNN:F1}";
                        txtRMSSD.Text = $"{results?.RMSSD:F1}";
                        txtNN50.Text = $"{results?.NN50:F1} %";
                        txtNN20.Text = $"{results?.NN20:F1} %";
                        var pmin2 = double.MaxValue;
                        var pmax2 = double.MinValue;
                        // All three panels are collapsed first, and each is shown again only if a
                        // segment with its label exists. A measurement missing a test therefore
                        // shows no stale panel for it.
                        ew1.Visibility = Visibility.Collapsed;
                        ew2.Visibility = Visibility.Collapsed;
                        ew3.Visibility = Visibility.Collapsed;
                        for (int i = 0; i < results.Segments.Count; i++)
                        {
                            var s = results.Segments[i];



                            var (pp, min1, max1) = BTHrvTest.GetPoincarePlot(s);
                            pmin2 = Math.Min(pmin2, min1);
                            pmax2 = Math.Max(pmax2, max1);
                            // Segments are matched by Label, not by position. Segments with any
                            // other label are not shown but still widen the shared axis range. EW3
                            // is drawn in seriesScatter4.
                            switch (s.Label)
                            {
                                case "EW1":
                                    seriesScatter.ItemsSource = pp;
                                    ew1.UpdateDeepBreath(results, s, b1);
                                    ew1.Visibility = Visibility.Visible;
                                    break;
                                case "EW2":
                                    seriesScatter2.ItemsSource = pp;
                                    ew2.UpdateValsava(results, s, b2);
                                    ew2.Visibility = Visibility.Visible;
                                    break;
                                case "EW3":
                                    seriesScatter4.ItemsSource = pp;
                                    ew3.UpdateOrtostatic(results, s, e3);
                                    ew3.Visibility = Visibility.Visible;
                                    break;
                            }
                        }
                        pAxisX.Minimum = pAxisY.Minimum = pmin2;
                        pAxisX.Maximum = pAxisY.Maximum = pmax2;
                        seriesCenterline.ItemsSource = new List<DataPoint>
                        {
                            new DataPoint(pmin2, pmin2),
                            new DataPoint(pmax2, pmax2)
                        };
                        plot_Poincare.InvalidatePlot(true);
                        break;
                    default:
                        gridResults.Visibility = Visibility.Collapsed;
                        break;
                }
            }
            else
            {
                gridResults.Visibility = Visibility.Collapsed;
                gridResults.Background = Brushes.Transparent;
            }
        }

        /// <summary>
        /// Opens the basic PDF report for the current analysis type. Ewing and L_S_L have their own
        /// reports and file-name suffixes. All other types get the 2D report of the first segment.
        /// </summary>
        private void btnPrintBasic_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (m != null && results != null)
                {
                    switch (m.Analysis)
                    {
                        default:
                            var x = new HrvReport2D(results.Segments.FirstOrDefault(), m);
                            PdfReport.ShowReport(x, PageOrientation.Portrait, m.GetPdfName());
                            break;
                        case HRPDefaultAnalysis.HRV_Ewing:
                            var x1 = new EwingReport(results, m);
                            PdfReport.ShowReport(x1, PageOrientation.Portrait, m.GetPdfName("EW"));
                            break;
                        case HRPDefaultAnalysis.HRV_L_S_L:
                            var x2 = new HrvOrtoReport(results, m);
                            PdfReport.ShowReport(x2, PageOrientation.Portrait, m.GetPdfName("SPECTR"));
                            break;
                    }
                }

            }
            catch (Exception ex)
            {
                Errors.Log("HRV Report", ex);
            }
            finally
            {
                // The print overlay is closed in every outcome, whether a report opened, nothing
                // matched, or an error was logged.
                gridPrint.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Opens the detailed report. Short and long HRV produce one report for the first segment.
        /// L_S_L produces one portrait report per segment, titled and named by its phase numeral I,
        /// II or III. Other analysis types open nothing.
        /// </summary>
        private void btnPrintAdv_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (m != null && results != null)
                {
                    switch (m.Analysis)
                    {
                        case HRPDefaultAnalysis.HRV_SHORT:
                        case HRPDefaultAnalysis.HRV_LONG:
                            var x = new HrvReport(results.Segments.FirstOrDefault(), m);
                            PdfReport.ShowReport(x, PageOrientation.Portrait, m.GetPdfName());
                            break;
                        case HRPDefaultAnalysis.HRV_L_S_L:
                            int i = 0;
                            foreach (var q in results.Segments)
                            {
                                var j = i++;
                                string fn = j switch { 0 => "I", 1 => "II", 2 => "III" };
                                var x1 = new HrvReport2D(q, m, "Ortostatický test fáze " + fn);
                                PdfReport.ShowReport(x1, PageOrientation.Portrait, m.GetPdfName(fn));
                            }
                            break;
                    }
                }

            }
            catch (Exception ex)
            {
                Errors.Log("HRV Report", ex);
            }
            finally
            {
                gridPrint.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Opens the cumulative report for the short, long and L_S_L types, with the file-name
        /// suffix CTP. For Ewing or any other type, the handler only closes the overlay.
        /// </summary>
        private void btnPrintCum_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (m != null && results != null)
                {
                    switch (m.Analysis)
                    {
                        case HRPDefaultAnalysis.HRV_SHORT:
                        case HRPDefaultAnalysis.HRV_LONG:
                        case HRPDefaultAnalysis.HRV_L_S_L:
                            var x = new HrvCTP(results, m);
                            PdfReport.ShowReport(x, PageOrientation.Portrait, m.GetPdfName("CTP"));
                            break;
                    }
                }

            }
            catch (Exception ex)
            {
                Errors.Log("HRV Report", ex);
            }
            finally
            {
                gridPrint.Visibility = Visibility.Collapsed;
            }
        }
        /// <summary>
        /// Opens the static hrv_info.pdf from the doc folder via BTFiles.Open. It does this only
        /// while a measurement with results is loaded, whatever its analysis type.
        /// </summary>
        private void btnPrintDescr_Click(object sender, RoutedEventArgs e)
        {

            try
            {
                if (m != null && results != null)
                {

                    BTFiles.Open("doc", "hrv_info.pdf");

                }

            }
            catch (Exception ex)
            {
                Errors.Log("HRV Report", ex);
            }
            finally
            {
                gridPrint.Visibility = Visibility.Collapsed;
            }
        }
        private void btnClosePrint_Click(object sender, RoutedEventArgs e) => gridPrint.Visibility = Visibility.Collapsed;

        /// <summary>
        /// Opens a non-modal ECG window for the current measurement. The refresh callback is passed
        /// on to the window so it can reload the session.
        /// </summary>
        internal void ShowEcg(Func<Session, Task> refresh)
        {
            if (m != null && results != null)
            {
                var w = new ECGWindow(m, results, refresh);
                w.Show();
            }
        }

        internal void PrintAdvanced()
        {

        }

        /// <summary>
        /// The text report is modal and receives only the measurement, not the parsed results.
        /// </summary>
        internal void ShowTextReport()
        {
            if (m != null && results != null)
            {
                var w = new TextReport(m);
                w.ShowDialog();
            }
        }

        /// <summary>
        /// Shows the print overlay even when no measurement is loaded. Only when both m and results
        /// are set are the buttons adjusted. Ewing hides the detailed and cumulative buttons, and
        /// every other type shows all four.
        /// </summary>
        internal void Print()
        {
            gridPrint.Visibility = Visibility.Visible;
            if (m != null && results != null)
            {
                switch (m.Analysis)
                {
                    case HRPDefaultAnalysis.HRV_Ewing:
                        btnPrintBasic.Visibility = Visibility.Visible;
                        btnPrintAdv.Visibility = Visibility.Collapsed;
                        btnPrintCum.Visibility = Visibility.Collapsed;
                        btnPrintDescr.Visibility = Visibility.Visible;
                        break;
                    case HRPDefaultAnalysis.HRV_L_S_L:
                        btnPrintBasic.Visibility = Visibility.Visible;
                        btnPrintAdv.Visibility = Visibility.Visible;
                        btnPrintCum.Visibility = Visibility.Visible;
                        btnPrintDescr.Visibility = Visibility.Visible;
                        break;
                    case HRPDefaultAnalysis.HRV_SHORT:
                    case HRPDefaultAnalysis.HRV_LONG:
                        btnPrintBasic.Visibility = Visibility.Visible;
                        btnPrintAdv.Visibility = Visibility.Visible;
                        btnPrintCum.Visibility = Visibility.Visible;
                        btnPrintDescr.Visibility = Visibility.Visible;
                        break;
                    default:
                        btnPrintBasic.Visibility = Visibility.Visible;
                        btnPrintAdv.Visibility = Visibility.Visible;
                        btnPrintCum.Visibility = Visibility.Visible;
                        btnPrintDescr.Visibility = Visibility.Visible;
                        break;
                }
            }
        }

        /// <summary>
        /// Asks for confirmation before deleting the current measurement through
        /// Sessions.DeleteRecording. This method is async void, so callers cannot await it or see
        /// its errors. It does not reset m or the display itself.
        /// </summary>
        internal async void Delete()
        {
            
                if (m == null) return;

                var result = MessageBox.Show(
                    "Smazat měření HRV?",
                    "Smazat",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);

                if (result != MessageBoxResult.Yes) return;

                await Sessions.DeleteRecording(m.Id);
        }
    }
}
