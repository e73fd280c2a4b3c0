/*
 * Builds a printable endurance grip-test report as a WPF user control from one DynTestResults and
 * its DYNMeasurement. The constructor fills the header, parameter and result text blocks, then
 * calls PopulateMvcTable and BuildEnduranceChart, which read the same Results property. Company
 * name, address and logo come from the settings store, and the client line comes from the current
 * session. The chart is an OxyPlot model that shows a shaded target band, a dashed target line,
 * the measured force curve and, when fatigue is measurable, a straight trend line.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using OxyPlot;
using OxyPlot.Series;
using OxyPlot.Axes;
using OxyPlot.Annotations;
using ModelSessions = JalneLor.Model.Sessions;
using ModelDBSettings = JalneLor.Model.DBSettings;
using Check = JalneLor.Updater.Check;
using JalneLor.Analysis;

namespace JalneLor.ReportsV2
{
    public partial class DynEnduranceReport : UserControl
    {
        internal DynTestResults Results { get; }
        internal DYNMeasurement Measurement { get; }

        internal DynEnduranceReport(DynTestResults results, DYNMeasurement measurement)
        {
            this.Results = results;
            this.Measurement = measurement;
            // InitializeComponent must run before any of the named controls below are assigned,
            // because they are created when the XAML loads.
            InitializeComponent();

            // Header
            this.txtDate.Text   = Measurement.Time.ToString("dd. MMMM yyyy");
            this.txtClient.Text = ModelSessions.GetClientInfo();
            string companyName    = ModelDBSettings.GetKey("PNAME");
            string companyAddress = ModelDBSettings.GetKey("PADRESA");
            var logo = ModelDBSettings.GetImage("LOGO");
            imgCompany.Source          = logo;
            this.txtCompanyDetails.Text = companyName + "\n\n" + companyAddress;

            // Parameters
            this.txtParamHand.Text      = (int)Results.Hand == 0 ? "Levá" : "Pravá";
            this.txtParamHandle.Text    = $"{Results.HandlePositionMm} mm";
            this.txtParamMvc.Text       = $"{Results.MvcForceKg:F1} kg";
            // Target as a whole percent of MVC: a target of 15 kg with an MVC of 30 kg gives 50.
            // When MVC is zero or negative the division is skipped and 50 is shown instead.
            int trgPct = Results.MvcForceKg > 0
                ? (int)Math.Round(Results.TargetForceKg / Results.MvcForceKg * 100)
                : 50;
            this.txtParamTarget.Text    = $"{Results.TargetForceKg:F1} kg ({trgPct} %)";

            // Results
            this.txtEnduranceTime.Text   = $"{Results.EnduranceTimeSec:F1} s";
            this.txtTimeOnTarget.Text    = $"{Results.TimeOnTargetPct:F0} %";
            this.txtMVC.Text             = $"{Results.MvcForceKg:F1} kg";

            // Three bands that set both the value color and the interpretation text. A value
            // strictly above 80 takes the first branch, 60 to 80 inclusive takes the second, and
            // anything lower takes the third. Exactly 80 therefore lands in the middle band.
            if (Results.TimeOnTargetPct > 80)
            {
                txtTimeOnTarget.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x4C, 0xAF, 0x50));
                txtInterpretation.Text       = "Vynikající schopnost udržení cílové síly";
                txtInterpretation.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x4C, 0xAF, 0x50));
            }
            else if (Results.TimeOnTargetPct >= 60)
            {
                txtTimeOnTarget.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xFF, 0xA7, 0x26));
                txtInterpretation.Text       = "Dobrá schopnost udržení cílové síly";
                txtInterpretation.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xFF, 0xA7, 0x26));
            }
            else
            {
                txtTimeOnTarget.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xE5, 0x39, 0x35));
                txtInterpretation.Text       = "Snížená schopnost udržení cílové síly";
                txtInterpretation.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xE5, 0x39, 0x35));
            }

            this.txtFatigue.Text         = $"{Results.FatigueIndex:F3} kg/s";
            this.txtWork.Text            = $"{Results.IntegratedWork:F1} kg·s";
            this.txtScoredTime.Text      = $"{Results.ScoredTimeSec:F1} s";
            // The CRC error rate is treated as a fraction and shown as its complement in percent,
            // so a rate of 0.02 displays as 98 %.
            this.txtCrcQuality.Text      = $"{(1 - Results.CrcErrorRate) * 100:F0} %";

            PopulateMvcTable();
            BuildEnduranceChart();

            // Notes
            if (!string.IsNullOrWhiteSpace(Measurement.Note))
            {
                panelNotes.Visibility = Visibility.Visible;
                txtNotes.Text         = Measurement.Note;
            }

            txtFooterLeft.Text = "v" + Check.Version;
        }

        /// <summary>
        /// Fills a fixed three-row table of MVC attempts and marks each attempt "Ano" when it
        /// reaches at least 80 % of the best attempt. For example, with a best of 40 kg the cut-off
        /// is 32 kg. A null or empty list collapses the whole grid. Rows that have no attempt are
        /// hidden, and any attempts past the third get no row.
        /// </summary>
        private void PopulateMvcTable()
        {
            var attempts = Results.MvcAttempts;
            if (attempts == null || attempts.Count == 0)
            {
                gridMvc.Visibility = Visibility.Collapsed;
                return;
            }

            // The maximum is taken over the whole list, so a fourth or later attempt can raise the
            // summary value and the 80 % cut-off without appearing in a row.
            double max = attempts.Max();

            // Attempt 1
            if (attempts.Count >= 1)
            {
                txtM1C0.Text = "1";
                txtM1C1.Text = $"{attempts[0]:F1}";
                txtM1C2.Text = attempts[0] >= max * 0.8 ? "Ano" : "Ne";
            }

            // Attempt 2
            if (attempts.Count >= 2)
            {
                txtM2C0.Text = "2";
                txtM2C1.Text = $"{attempts[1]:F1}";
                txtM2C2.Text = attempts[1] >= max * 0.8 ? "Ano" : "Ne";
            }
            else
            {
                // Row 1 never needs hiding here, because the early return guarantees at least one
                // attempt.
                m2c0.Visibility = m2c1.Visibility = m2c2.Visibility = Visibility.Collapsed;
            }

            // Attempt 3
            if (attempts.Count >= 3)
            {
                txtM3C0.Text = "3";
                txtM3C1.Text = $"{attempts[2]:F1}";
                txtM3C2.Text = attempts[2] >= max * 0.8 ? "Ano" : "Ne";
            }
            else
            {
                m3c0.Visibility = m3c1.Visibility = m3c2.Visibility = Visibility.Collapsed;
            }

            txtMvcSummary.Text = $"{max:F1}";
        }

        /// <summary>
        /// Builds a new plot model on every call and assigns it to plotEndurance. Both axes start
        /// at zero. When the profile is null or empty, only the empty axes are shown.
        /// </summary>
        private void BuildEnduranceChart()
        {
            var model = new PlotModel
            {
                Background = OxyColors.White,
                PlotAreaBorderColor = OxyColor.FromRgb(0xE0, 0xE0, 0xE0),
                TextColor = OxyColors.Black
            };

            model.Axes.Add(new LinearAxis
            {
                Position = AxisPosition.Left,
                Title = "Síla (kg)",
                Minimum = 0,
                AxislineColor = OxyColors.DarkGray,
                TextColor = OxyColors.DarkGray,
                TitleColor = OxyColors.DarkGray,
                MajorGridlineStyle = LineStyle.Dot,
                MajorGridlineColor = OxyColor.FromRgb(0xE0, 0xE0, 0xE0)
            });

            model.Axes.Add(new LinearAxis
            {
                Position = AxisPosition.Bottom,
                Title = "Čas (s)",
                Minimum = 0,
                AxislineColor = OxyColors.DarkGray,
                TextColor = OxyColors.DarkGray,
                TitleColor = OxyColors.DarkGray,
                MajorGridlineStyle = LineStyle.Dot,
                MajorGridlineColor = OxyColor.FromRgb(0xE0, 0xE0, 0xE0)
            });

            var profile = Results.EnduranceProfile;
            if (profile != null && profile.Count > 0)
            {
                double totalTime = Results.EnduranceTimeSec;
                // A window of zero or less falls back to 5 %.
                double windowPct = Results.TargetWindowPct > 0 ? Results.TargetWindowPct : 5.0;
                // The band half-width is a percentage of MVC, not of the target. With an MVC of 40
                // kg, a target of 20 kg and a 5 % window, the band runs from 18 to 22 kg.
                double bandMin = Results.TargetForceKg - Results.MvcForceKg * windowPct / 100.0;
                double bandMax = Results.TargetForceKg + Results.MvcForceKg * windowPct / 100.0;

                // AreaSeries fills the space between Points and Points2, so Points holds the upper
                // edge and Points2 the lower edge, each spanning the full test time.
                var bandArea = new AreaSeries
                {
                    Color = OxyColor.FromAColor(60, OxyColor.FromRgb(0x66, 0xBB, 0x6A)),
                    Fill = OxyColor.FromAColor(60, OxyColor.FromRgb(0x66, 0xBB, 0x6A)),
                    StrokeThickness = 0
                };
                bandArea.Points.Add(new DataPoint(0, bandMax));
                bandArea.Points.Add(new DataPoint(totalTime, bandMax));
                bandArea.Points2.Add(new DataPoint(0, bandMin));
                bandArea.Points2.Add(new DataPoint(totalTime, bandMin));
                model.Series.Add(bandArea);

                model.Annotations.Add(new LineAnnotation
                {
                    Type = OxyPlot.Annotations.LineAnnotationType.Horizontal,
                    Y = Results.TargetForceKg,
                    Color = OxyColor.FromAColor(150, OxyColors.DarkGray),
                    StrokeThickness = 1.5,
                    LineStyle = LineStyle.Dash,
                    Text = $"Cíl {Results.TargetForceKg:F1} kg",
                    TextColor = OxyColors.DarkGray,
                    TextHorizontalAlignment = OxyPlot.HorizontalAlignment.Right
                });

                var curve = new LineSeries
                {
                    Color = OxyColor.FromRgb(0x21, 0x96, 0xF3),
                    StrokeThickness = 2.5
                };
                // Samples are spaced evenly across the endurance time. With 100 samples over 20 s
                // the step is 0.2 s, and the last sample sits at 19.8 s rather than 20 s.
                double dt = totalTime / profile.Count;
                for (int i = 0; i < profile.Count; i++)
                    curve.Points.Add(new DataPoint(i * dt, profile[i]));
                model.Series.Add(curve);

                // The trend is drawn only when the fatigue index is non-negligible and there are
                // at least two samples. It starts at the first sample and changes by FatigueIndex
                // kg per second. Starting at 30 kg with an index of -0.1 over 20 s, it ends at 28
                // kg.
                if (Math.Abs(Results.FatigueIndex) > 0.0001 && profile.Count > 1)
                {
                    double y0 = profile[0];
                    var trend = new LineSeries
                    {
                        Color = OxyColor.FromRgb(0xE5, 0x39, 0x35),
                        StrokeThickness = 1.5,
                        LineStyle = LineStyle.Dot
                    };
                    trend.Points.Add(new DataPoint(0, y0));
                    trend.Points.Add(new DataPoint(totalTime, y0 + Results.FatigueIndex * totalTime));
                    model.Series.Add(trend);
                }
            }

            // InvalidatePlot makes the view redraw with the newly assigned model.
            plotEndurance.Model = model;
            plotEndurance.InvalidatePlot();
        }
    }
}
