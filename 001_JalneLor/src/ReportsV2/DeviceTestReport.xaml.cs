/*
 * Builds a printable WPF report from a device test session and fills it in entirely from the
 * constructor. Header texts, the verdict card, the summary list and the findings list are set
 * straight from the session. BuildTable adds a statistics grid with one row per segment and
 * frequency, made cell by cell through Cell. BuildChart draws an OxyPlot chart of each run's
 * deviation at 50 kHz, with tolerance lines. Both builders read the Session property, so it must
 * be assigned before they run, and they must run only once because they append rows, columns and
 * cells.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using JalneLor.Analysis.DeviceTest;
using JalneLor.Model;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using FontWeights = System.Windows.FontWeights;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using VerticalAlignment = System.Windows.VerticalAlignment;

namespace JalneLor.ReportsV2
{
    public partial class DeviceTestReport : UserControl
    {
        /// <summary>
        /// Culture for the date and most number formats, so decimals print with a comma; the
        /// duration and battery percentage interpolations use the current thread culture instead.
        /// </summary>
        private static readonly CultureInfo Cz = CultureInfo.GetCultureInfo("cs-CZ");

        /// <summary>
        /// Verdict and status colours, shared by the verdict card, the status column and the
        /// missing-data cells.
        /// </summary>
        private static readonly Color OkC   = Color.FromRgb(46, 125, 50);
        private static readonly Color WarnC = Color.FromRgb(239, 108, 0);
        private static readonly Color ErrC  = Color.FromRgb(211, 47, 47);

        /// <summary>
        /// Chart series colours indexed by a segment's position in DeviceTestFixture.Segments, so
        /// that array may hold at most seven entries.
        /// </summary>
        private static readonly OxyColor[] Palette =
        {
            OxyColor.FromRgb(251, 140, 0),
            OxyColor.FromRgb(230, 81, 0),
            OxyColor.FromRgb(66, 165, 245),
            OxyColor.FromRgb(21, 101, 192),
            OxyColor.FromRgb(198, 40, 40),
            OxyColor.FromRgb(102, 187, 106),
            OxyColor.FromRgb(46, 125, 50),
        };

        public DeviceTestSession Session { get; }

        public DeviceTestReport(DeviceTestSession session,
            bool withPracticeHeader = true, string practiceName = null, string practiceAddress = null, ImageSource logo = null)
        {
            Session = session;
            // Must run before any named element such as txtDate is touched, since those fields are
            // only assigned inside InitializeComponent.
            InitializeComponent();

            txtDate.Text = session.Start.ToString("dd. MMMM yyyy HH:mm", Cz);
            // A null serial number shows a dash, and the operator part is left out entirely when
            // it is blank.
            txtDeviceLine.Text = "Zařízení BodyTest  ·  SN " + (session.DeviceSN ?? "—")
                               + (string.IsNullOrWhiteSpace(session.Operator) ? "" : "  ·  operátor: " + session.Operator);

            // With the header turned off, only the values passed in are used and no settings are
            // read.
            if (withPracticeHeader)
            {
                // ??= fills only what the caller left null; any exception from the settings lookup
                // is swallowed, so values fetched before the failure are kept and the rest stay
                // null.
                try
                {
                    practiceName ??= DBSettings.GetKey("PNAME");
                    practiceAddress ??= DBSettings.GetKey("PADRESA");
                    logo ??= DBSettings.GetImage("LOGO");
                }
                catch
                {
                }
            }
            imgCompany.Source = logo;
            // Null name or address concatenates as empty text, so the worst case is just two line
            // breaks.
            txtCompanyDetails.Text = practiceName + "\n\n" + practiceAddress;

            txtFixture.Text = session.FixtureName + (session.ReferenceProvisional ? " (orientační reference)" : "");
            txtMode.Text = session.Mode == DeviceTestMode.Single ? "Pevný test" : "Průběžný test";
            // For example, 9 good runs and 1 failed run give "9 + 1 selhalo"; with no failures
            // only the count is shown.
            txtRuns.Text = session.RunsFailed > 0 ? $"{session.RunsOk} + {session.RunsFailed} selhalo" : $"{session.RunsOk}";
            // Seconds is the remainder within the minute: 125 s gives TotalMinutes 2.08, so the
            // text is "2 min 5 s"; 45 s gives "45 s".
            txtDuration.Text = session.Duration.TotalMinutes >= 1
                ? $"{(int)session.Duration.TotalMinutes} min {session.Duration.Seconds} s"
                : $"{session.Duration.TotalSeconds:0} s";
            txtVersions.Text = Short(session.Firmware) + " / " + session.Software;
            txtBattery.Text = $"{session.BatteryVolt.ToString("0.00", Cz)} V ({session.BatteryPct} %)";

            // The default arm sends every verdict other than OK and Warning to the error colours
            // and text.
            var (c, big, bg) = session.Verdict switch
            {
                DeviceTestSeverity.OK => (OkC, "V POŘÁDKU", Color.FromRgb(241, 248, 233)),
                DeviceTestSeverity.Warning => (WarnC, "S VÝHRADAMI", Color.FromRgb(255, 243, 224)),
                _ => (ErrC, "CHYBA", Color.FromRgb(255, 235, 238)),
            };
            cardVerdict.BorderBrush = new SolidColorBrush(c);
            cardVerdict.Background = new SolidColorBrush(bg);
            txtVerdictBig.Foreground = new SolidColorBrush(c);
            txtVerdictBig.Text = big;
            txtVerdict.Text = session.VerdictText;

            lstSummary.ItemsSource = session.Summary;

            BuildTable();
            BuildChart();

            // Finding texts from successful runs, paired with the run index, are joined by one
            // line per failed run and grouped by identical text. The most frequent texts come
            // first. A text seen in runs 3, 5 and 7 becomes "• 3× (poprvé měření 3): …".
            var findings = session.Runs.Where(r => r.Ok).SelectMany(r => r.Findings.Select(f => (r.Index, f)))
                .Concat(session.Runs.Where(r => !r.Ok).Select(r => (r.Index, "Měření selhalo: " + r.Error)))
                .GroupBy(x => x.Item2)
                .OrderByDescending(g => g.Count())
                .ThenBy(g => g.First().Index)
                .Select(g => g.Count() == 1 ? $"• Měření {g.First().Index}: {g.Key}" : $"• {g.Count()}× (poprvé měření {g.Min(x => x.Index)}): {g.Key}")
                .ToList();
            // For example, 13 findings in single mode keep the first 10 and add one "… a dalších
            // 3" line, so 11 lines are shown.
            int limit = session.Mode == DeviceTestMode.Single ? 10 : 8;
            if (findings.Count > limit)
            {
                int more = findings.Count - limit;
                findings = findings.Take(limit).ToList();
                findings.Add($"… a dalších {more} zjištění (úplný seznam je v souboru .json vedle protokolu).");
            }
            // The placeholder appears only when there are no findings and no failed runs.
            if (findings.Count == 0) findings.Add("Bez zjištění — všechny hodnoty v toleranci.");
            lstFindings.ItemsSource = findings;

            txtFooterLeft.Text = "v" + Updater.Check.Version + "   ·   " + session.ReferenceSource;
        }

        /// <summary>
        /// Returns a dash for null or empty input, and the input unchanged when the marker is
        /// absent. Otherwise it returns "HW " plus the trimmed text after the 11-character marker,
        /// dropping anything before it: "FW 1.2 HW_Version: B3" gives "HW B3".
        /// </summary>
        private static string Short(string fw)
        {
            if (string.IsNullOrEmpty(fw)) return "—";
            int i = fw.IndexOf("HW_Version:", StringComparison.OrdinalIgnoreCase);
            return i < 0 ? fw : "HW " + fw.Substring(i + 11).Trim();
        }

        /// <summary>
        /// Adds ten columns; a width of 0 marks the last, star-sized column. Row 0 is a dark
        /// header, then one row per statistic, grouped by segment in fixture order and sorted by
        /// frequency inside each group.
        /// </summary>
        private void BuildTable()
        {
            string[] head = { "Segment", "Frekvence", "Reference", "Průměr", "SD", "Min", "Max", "Max. odchylka", "Fáz. úhel", "Stav" };
            double[] widths = { 90, 62, 70, 70, 50, 62, 62, 90, 80, 0 };
            for (int i = 0; i < head.Length; i++)
                gridStats.ColumnDefinitions.Add(new ColumnDefinition { Width = widths[i] > 0 ? new GridLength(widths[i]) : new GridLength(1, GridUnitType.Star) });
            gridStats.RowDefinitions.Add(new RowDefinition { Height = new GridLength(20) });
            // Segment, frequency and status are left-aligned; the numeric columns are
            // right-aligned.
            for (int i = 0; i < head.Length; i++)
                Cell(gridStats, 0, i, head[i], true, i == 0 || i == 1 || i == 9 ? HorizontalAlignment.Left : HorizontalAlignment.Right, Brushes.White, new SolidColorBrush(Color.FromRgb(66, 66, 66)));

            // r counts grid rows across all segments, so the zebra striping alternates
            // continuously instead of restarting per segment.
            int r = 1;
            foreach (string seg in DeviceTestFixture.Segments)
            {
                var stats = Session.Stats.Where(s => s.Segment == seg).OrderBy(s => s.Frequency).ToList();
                // Segments with no statistics get no rows at all.
                if (stats.Count == 0) continue;
                for (int j = 0; j < stats.Count; j++)
                {
                    var st = stats[j];
                    gridStats.RowDefinitions.Add(new RowDefinition { Height = new GridLength(15) });
                    var rowBg = r % 2 == 0 ? new SolidColorBrush(Color.FromRgb(250, 250, 250)) : Brushes.White;
                    bool first = j == 0, last = j == stats.Count - 1;
                    // The segment name appears, in bold, only on a group's first row; the group's
                    // last row gets the bottom border that separates segments.
                    Cell(gridStats, r, 0, first ? DeviceTestEvaluator.Cap(DeviceTestFixture.Cz[seg]) : "", first, HorizontalAlignment.Left, Brushes.Black, rowBg, last);
                    Cell(gridStats, r, 1, DeviceTestEvaluator.FreqLabel(st.Frequency), false, HorizontalAlignment.Left, Brushes.Black, rowBg, last);
                    Cell(gridStats, r, 2, Ohm(st.ExpectedZ), false, HorizontalAlignment.Right, Brushes.Black, rowBg, last);
                    // N of 0 means no completed measurement for this point: the mean shows a dash,
                    // columns 4–8 are blank and the status reads "chybí" in the error colour.
                    if (st.N == 0)
                    {
                        Cell(gridStats, r, 3, "—", false, HorizontalAlignment.Right, Brushes.Black, rowBg, last);
                        for (int c = 4; c < 9; c++) Cell(gridStats, r, c, "", false, HorizontalAlignment.Right, Brushes.Black, rowBg, last);
                        Cell(gridStats, r, 9, "chybí", true, HorizontalAlignment.Left, new SolidColorBrush(ErrC), rowBg, last);
                    }
                    else
                    {
                        Cell(gridStats, r, 3, Ohm(st.MeanZ), true, HorizontalAlignment.Right, Brushes.Black, rowBg, last);
                        Cell(gridStats, r, 4, st.SdZ.ToString("0.00", Cz), false, HorizontalAlignment.Right, Brushes.Black, rowBg, last);
                        Cell(gridStats, r, 5, Ohm(st.MinZ), false, HorizontalAlignment.Right, Brushes.Black, rowBg, last);
                        Cell(gridStats, r, 6, Ohm(st.MaxZ), false, HorizontalAlignment.Right, Brushes.Black, rowBg, last);
                        // When the percentage is NaN, only the deviation in ohms is shown.
                        string dev = !double.IsNaN(st.MaxAbsDevPct)
                            ? $"{st.MaxAbsDevPct.ToString("0.0", Cz)} % ({st.MaxAbsDevOhm.ToString("0.0", Cz)} Ω)"
                            : $"{st.MaxAbsDevOhm.ToString("0.0", Cz)} Ω";
                        Cell(gridStats, r, 7, dev, false, HorizontalAlignment.Right, Brushes.Black, rowBg, last);
                        // Adding 0d turns the negative zero that rounding can produce (−0.04
                        // rounds to −0.0) into +0, so it prints "0,0" rather than "-0,0".
                        Cell(gridStats, r, 8, ((Math.Round(st.MeanPa, 1) + 0d)).ToString("0.0", Cz) + "° / " + st.ExpectedPa.ToString("0.0", Cz) + "°", false, HorizontalAlignment.Right, new SolidColorBrush(Color.FromRgb(85, 85, 85)), rowBg, last);
                        // A point rated OK but flagged unstable is shown as "nestabilní" in the
                        // warning colour.
                        var (txt, col) = st.Severity switch
                        {
                            DeviceTestSeverity.OK => (st.Unstable ? "nestabilní" : "OK", st.Unstable ? WarnC : OkC),
                            DeviceTestSeverity.Warning => ("varování", WarnC),
                            _ => ("CHYBA", ErrC),
                        };
                        Cell(gridStats, r, 9, txt, true, HorizontalAlignment.Left, new SolidColorBrush(col), rowBg, last);
                    }
                    r++;
                }
            }
            // The tolerance legend under the table comes from the built-in tolerances for the
            // session's fixture kind, the same ones used for the chart lines.
            var tol = DeviceTestFixture.BuiltIn(Session.FixtureKind);
            txtTolerance.Text =
                $"Tolerance |Z|: varování ±{tol.WarnPct.ToString("0.#", Cz)} %, chyba ±{tol.ErrPct.ToString("0.#", Cz)} % " +
                $"(500 kHz ±{tol.WarnPct500k.ToString("0.#", Cz)} / ±{tol.ErrPct500k.ToString("0.#", Cz)} %; trup ±{tol.TrunkWarnOhm.ToString("0.0", Cz)} / ±{tol.TrunkErrOhm.ToString("0.0", Cz)} Ω). " +
                $"Fázový úhel hodnocen při 50 kHz: ±{tol.PaWarnDeg.ToString("0.0", Cz)}° / ±{tol.PaErrDeg.ToString("0.0", Cz)}°. SD a min/max přes dokončená měření; sloupec fázový úhel = průměr / reference při dané frekvenci.";
        }

        private static string Ohm(double z) => z.ToString("0.0", Cz);

        /// <summary>
        /// Wraps a TextBlock in a Border that carries the background and an optional 1-pixel bottom
        /// line, then places it through the attached Grid properties. The target row and column
        /// definitions must already exist.
        /// </summary>
        private static void Cell(Grid g, int row, int col, string text, bool bold, HorizontalAlignment align, Brush fg, Brush bg, bool bottomLine = false)
        {
            var b = new Border
            {
                Background = bg,
                BorderBrush = new SolidColorBrush(Color.FromRgb(224, 224, 224)),
                BorderThickness = new Thickness(0, 0, 0, bottomLine ? 1 : 0),
                Child = new TextBlock
                {
                    Text = text, FontSize = 8.5, FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
                    Foreground = fg, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = align,
                    Margin = new Thickness(6, 0, 6, 0)
                }
            };
            Grid.SetRow(b, row); Grid.SetColumn(b, col);
            g.Children.Add(b);
        }

        /// <summary>
        /// One line series per segment plots each successful run's percentage deviation at 50 kHz.
        /// Dashed horizontal lines mark the ±warning and ±error limits, and each failed run is a
        /// red vertical line.
        /// </summary>
        private void BuildChart()
        {
            var tol = DeviceTestFixture.BuiltIn(Session.FixtureKind);
            var runs = Session.Runs.Where(r => r.Ok).ToList();
            var model = new PlotModel
            {
                PlotAreaBorderColor = OxyColor.FromRgb(189, 189, 189),
                PlotAreaBorderThickness = new OxyThickness(1),
                PlotMargins = new OxyThickness(42, 6, 8, 26),
                TextColor = OxyColors.Black,
                DefaultFontSize = 8,
                IsLegendVisible = true,
                LegendPlacement = LegendPlacement.Outside,
                LegendPosition = LegendPosition.RightTop,
                LegendOrientation = LegendOrientation.Vertical,
                LegendFontSize = 8,
                LegendSymbolLength = 14,
                LegendBorder = OxyColors.Transparent,
                LegendMargin = 4
            };
            // At least 1 keeps the X range valid with no runs. The range 0.5 to n+0.5 centres the
            // runs, and above 12 runs the labels thin out: 30 runs give a step of ceil(2.5) = 3.
            int n = Math.Max(1, Session.Runs.Count);
            model.Axes.Add(new LinearAxis
            {
                Position = AxisPosition.Bottom, Title = "měření", Minimum = 0.5, Maximum = n + 0.5,
                MajorStep = n <= 12 ? 1 : Math.Ceiling(n / 12.0), MinorStep = 1,
                MajorGridlineStyle = LineStyle.None, TitleFontSize = 8, AxisTitleDistance = 2
            });
            model.Axes.Add(new LinearAxis
            {
                Position = AxisPosition.Left, Title = "odchylka od reference [%]",
                MajorGridlineStyle = LineStyle.Dot, MajorGridlineColor = OxyColor.FromRgb(224, 224, 224),
                TitleFontSize = 8, AxisTitleDistance = 2
            });
            // Each limit is drawn symmetrically at +lim and −lim, with the colour's alpha replaced
            // by 176.
            foreach (var (lim, color) in new[] { (tol.WarnPct, OxyColor.FromArgb(48, 255, 183, 77)), (tol.ErrPct, OxyColor.FromArgb(40, 239, 83, 80)) })
            {
                model.Annotations.Add(new LineAnnotation { Type = LineAnnotationType.Horizontal, Y = lim, Color = OxyColor.FromAColor(176, color), LineStyle = LineStyle.Dash, StrokeThickness = 1 });
                model.Annotations.Add(new LineAnnotation { Type = LineAnnotationType.Horizontal, Y = -lim, Color = OxyColor.FromAColor(176, color), LineStyle = LineStyle.Dash, StrokeThickness = 1 });
            }
            model.Annotations.Add(new LineAnnotation { Type = LineAnnotationType.Horizontal, Y = 0, Color = OxyColor.FromRgb(158, 158, 158), StrokeThickness = 1 });

            // Starting at 1.3 times the error limit keeps the error lines inside the plot even
            // when every deviation is small; the value then grows to the largest absolute
            // deviation plotted.
            double maxAbs = tol.ErrPct * 1.3;
            for (int s = 0; s < DeviceTestFixture.Segments.Length; s++)
            {
                string seg = DeviceTestFixture.Segments[s];
                var ser = new LineSeries { Title = DeviceTestFixture.CzShort[seg], Color = Palette[s], StrokeThickness = 1.4, MarkerType = MarkerType.Circle, MarkerSize = 2.2, MarkerFill = Palette[s], CanTrackerInterpolatePoints = false };
                foreach (var r in runs)
                {
                    var p = r.Point(seg, 50_000);
                    // Missing or NaN points are skipped, and a series with no points is not added,
                    // so the legend lists only segments that have data.
                    if (p == null || double.IsNaN(p.DevPct)) continue;
                    ser.Points.Add(new DataPoint(r.Index, p.DevPct));
                    maxAbs = Math.Max(maxAbs, Math.Abs(p.DevPct));
                }
                if (ser.Points.Count > 0) model.Series.Add(ser);
            }
            foreach (var r in Session.Runs.Where(r => !r.Ok))
            {
                model.Annotations.Add(new LineAnnotation { Type = LineAnnotationType.Vertical, X = r.Index, Color = OxyColor.FromRgb(211, 47, 47), LineStyle = LineStyle.Solid, StrokeThickness = 1, Text = "selhalo", FontSize = 7, TextColor = OxyColor.FromRgb(211, 47, 47) });
            }
            // Adds 15 % headroom, rounds up and caps at 110. For example, with an error limit of 5
            // and smaller deviations, maxAbs is 6.5, then 7.475, then 8, which gives a step of 5.
            // Points beyond ±110 fall outside the axis.
            double yMax = Math.Min(Math.Ceiling(maxAbs * 1.15), 110);
            // Index 1 is the left axis because it was added second, so the order of the Axes.Add
            // calls matters.
            var ax = (LinearAxis)model.Axes[1];
            ax.Minimum = -yMax; ax.Maximum = yMax;
            ax.MajorStep = yMax <= 6 ? 1 : yMax <= 16 ? 5 : yMax <= 40 ? 10 : 25;
            ax.MinorStep = ax.MajorStep;
            plotDev.Model = model;
        }
    }
}
