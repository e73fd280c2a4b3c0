/*
 * Fills a printable WPF report for a dynamometer grip-strength test from one DynTestResults and
 * its DYNMeasurement. The constructor does all the work in one pass: it sets the header from
 * session and database settings, the parameter and result text, the colour band for the
 * coefficient of variation and the notes, then calls PopulateCycleTable and BuildForceChart. Both
 * helpers read the Results property, so it must be assigned before they run. Nothing is recomputed
 * here; every figure comes from the analysis results.
 */
using JalneLor.Analysis;
using JalneLor.Model;
using JalneLor.Updater;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace JalneLor.ReportsV2
{
    public partial class DynStrengthReport : UserControl
    {
        internal DynTestResults Results { get; }
        internal DYNMeasurement Measurement { get; }

        /// <summary>
        /// Both arguments are stored before InitializeComponent and read straight away, so neither
        /// may be null.
        /// </summary>
        internal DynStrengthReport(DynTestResults results, DYNMeasurement measurement)
        {
            Results = results;
            Measurement = measurement;
            InitializeComponent();

            // Header
            txtDate.Text = Measurement.Time.ToString("dd. MMMM yyyy");
            // The client line comes from the current session, not from the measurement, so it
            // reflects whichever client is active when the report is built.
            txtClient.Text = Sessions.GetClientInfo();
            string HCName = DBSettings.GetKey("PNAME");
            string hcAdresa = DBSettings.GetKey("PADRESA");
            var hcLogo = DBSettings.GetImage("LOGO");
            imgCompany.Source = hcLogo;
            txtCompanyDetails.Text = $"{HCName}\n\n{hcAdresa}";

            // Parameters
            txtParamHand.Text = Results.Hand == DynHand.Left ? "Levá" : "Pravá";
            txtParamHandle.Text = $"{Results.HandlePositionMm} mm";
            // A null Cycles list shows as 0 rather than throwing.
            txtParamCycles.Text = $"{Results.Cycles?.Count ?? 0}";
            txtParamDuration.Text = $"{Results.TotalDurationSec:F1} s";

            // Results
            txtMeanForce.Text = $"{Results.MeanPeakForceKg:F1} kg";
            txtMaxForce.Text = $"{Results.MaxPeakForceKg:F1} kg";
            txtCV.Text = $"{Results.CoefficientOfVariation:F1} %";

            // Color-code CV and set interpretation
            if (Results.CoefficientOfVariation < 10)
            {
                // The bands use strict less-than, so a CV of 9.9 is green, exactly 10.0 falls to
                // orange, and 15.0 or more is red with the advice to repeat the test.
                txtCV.Foreground = new SolidColorBrush(Color.FromRgb(76, 175, 80));   // Green
                txtInterpretation.Text = "Výborná reprodukovatelnost měření";
                txtInterpretation.Foreground = new SolidColorBrush(Color.FromRgb(76, 175, 80));
            }
            else if (Results.CoefficientOfVariation < 15)
            {
                txtCV.Foreground = new SolidColorBrush(Color.FromRgb(255, 167, 38));  // Orange
                txtInterpretation.Text = "Dobrá reprodukovatelnost měření";
                txtInterpretation.Foreground = new SolidColorBrush(Color.FromRgb(255, 167, 38));
            }
            else
            {
                txtCV.Foreground = new SolidColorBrush(Color.FromRgb(229, 57, 53));   // Red
                txtInterpretation.Text = "Snížená reprodukovatelnost — doporučujeme opakovat test";
                txtInterpretation.Foreground = new SolidColorBrush(Color.FromRgb(229, 57, 53));
            }

            // Cycle table
            PopulateCycleTable();

            // Force curve chart
            BuildForceChart();

            // Notes
            if (!string.IsNullOrWhiteSpace(Measurement.Note))
            {
                // The notes panel is only made visible when the note has non-whitespace text;
                // otherwise it keeps its XAML visibility.
                panelNotes.Visibility = Visibility.Visible;
                txtNotes.Text = Measurement.Note;
            }

            // Footer
            txtFooterLeft.Text = $"v{Updater.Check.Version}";
        }

        /// <summary>
        /// Writes at most the first three cycles into fixed text blocks and hides the cells of rows
        /// that have no cycle.
        /// </summary>
        private void PopulateCycleTable()
        {
            var cycles = Results.Cycles;
            // With no cycles the whole grid is collapsed, including the summary row, and nothing
            // else is filled.
            if (cycles == null || cycles.Count == 0)
            {
                gridCycles.Visibility = Visibility.Collapsed;
                return;
            }

            // Data rows (up to 3 cycles)
            if (cycles.Count >= 1)
            {
                // Row 1 is never hidden, since this branch is always reached once the count is at
                // least 1.
                txtR1C0.Text = $"{cycles[0].CycleIndex}";
                txtR1C1.Text = $"{cycles[0].PeakForceKg:F1}";
                txtR1C2.Text = $"{cycles[0].TimeToPeakMs}";
                txtR1C3.Text = $"{cycles[0].AverageForceKg:F1}";
            }
            if (cycles.Count >= 2)
            {
                txtR2C0.Text = $"{cycles[1].CycleIndex}";
                txtR2C1.Text = $"{cycles[1].PeakForceKg:F1}";
                txtR2C2.Text = $"{cycles[1].TimeToPeakMs}";
                txtR2C3.Text = $"{cycles[1].AverageForceKg:F1}";
            }
            else
            {
                // With one cycle, rows 2 and 3 are both collapsed through the two else branches.
                SetRowVisibility(2, false);
            }
            if (cycles.Count >= 3)
            {
                txtR3C0.Text = $"{cycles[2].CycleIndex}";
                txtR3C1.Text = $"{cycles[2].PeakForceKg:F1}";
                txtR3C2.Text = $"{cycles[2].TimeToPeakMs}";
                txtR3C3.Text = $"{cycles[2].AverageForceKg:F1}";
            }
            else
            {
                // With more than three cycles, the extra cycles are left out of the table but
                // still appear in the chart.
                SetRowVisibility(3, false);
            }

            // Summary row
            txtSumPeak.Text = $"{Results.MeanPeakForceKg:F1}";
        }

        /// <summary>
        /// Only rows 2 and 3 have named cells here; any other row number matches no case and
        /// changes nothing.
        /// </summary>
        private void SetRowVisibility(int row, bool visible)
        {
            var vis = visible ? Visibility.Visible : Visibility.Collapsed;
            switch (row)
            {
                case 2:
                    r2c0.Visibility = r2c1.Visibility = r2c2.Visibility = r2c3.Visibility = vis;
                    break;
                case 3:
                    r3c0.Visibility = r3c1.Visibility = r3c2.Visibility = r3c3.Visibility = vis;
                    break;
            }
        }

        /// <summary>
        /// Builds the OxyPlot model: one line series plus one peak marker per cycle that has curve
        /// data, and a dashed line at the mean peak force.
        /// </summary>
        private void BuildForceChart()
        {
            var model = new PlotModel
            {
                Background = OxyColors.White,
                PlotAreaBorderColor = OxyColor.FromRgb(224, 224, 224),
                TextColor = OxyColors.Black,
                IsLegendVisible = true,
                LegendPosition = LegendPosition.TopRight,
                LegendFontSize = 9,
                LegendBackground = OxyColor.FromAColor(220, OxyColors.White),
                LegendBorder = OxyColor.FromRgb(224, 224, 224)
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
                MajorGridlineColor = OxyColor.FromRgb(224, 224, 224)
            });
            // The time axis is fixed to 0–5 s, matching the 5 s span that the sample spacing below
            // is spread over.
            model.Axes.Add(new LinearAxis
            {
                Position = AxisPosition.Bottom,
                Title = "Čas (s)",
                Minimum = 0,
                Maximum = 5.0,
                AxislineColor = OxyColors.DarkGray,
                TextColor = OxyColors.DarkGray,
                TitleColor = OxyColors.DarkGray,
                MajorGridlineStyle = LineStyle.Dot,
                MajorGridlineColor = OxyColor.FromRgb(224, 224, 224)
            });

            // Cycle colours (use theme greens with varying light)
            var cycleColors = new[]
            {
                OxyColor.FromRgb(129, 199, 132),   // Light green (cycle 1)
                OxyColor.FromRgb(76, 175, 80),     // Green (cycle 2)
                OxyColor.FromRgb(46, 125, 50)      // Dark green (cycle 3)
            };

            // When Cycles is null, the chart keeps only its axes, and no mean line is drawn even
            // if the mean is positive.
            if (Results.Cycles != null)
            {
                for (int i = 0; i < Results.Cycles.Count; i++)
                {
                    var cycle = Results.Cycles[i];
                    // A cycle without curve samples is skipped completely, so its peak marker is
                    // not drawn either.
                    if (cycle.ForceTimeCurve == null || cycle.ForceTimeCurve.Count == 0)
                        continue;

                    var lineSeries = new LineSeries
                    {
                        Title = $"Cyklus {cycle.CycleIndex}",
                        Color = cycleColors[i % cycleColors.Length],
                        StrokeThickness = 2.5
                    };

                    // Generate time axis — assume 5s sampling at uniform rate
                    double dt = 5.0 / cycle.ForceTimeCurve.Count;
                    // For example, 250 samples give dt = 5.0 / 250 = 0.02 s, so the points run
                    // from 0 to 4.98 s.
                    for (int j = 0; j < cycle.ForceTimeCurve.Count; j++)
                    {
                        lineSeries.Points.Add(new DataPoint(j * dt, cycle.ForceTimeCurve[j]));
                    }
                    model.Series.Add(lineSeries);

                    // Mark peak
                    var peakSeries = new ScatterSeries
                    {
                        MarkerType = MarkerType.Circle,
                        MarkerSize = 6,
                        MarkerFill = cycleColors[i % cycleColors.Length],
                        MarkerStroke = OxyColors.DarkGray,
                        MarkerStrokeThickness = 1.5
                    };
                    // Time to peak in seconds
                    double peakTimeSec = cycle.TimeToPeakMs / 1000.0;
                    // The marker's x comes from TimeToPeakMs, not from the curve's sample index;
                    // for example, 1250 ms plots at 1.25 s.
                    peakSeries.Points.Add(new ScatterPoint(peakTimeSec, cycle.PeakForceKg));
                    model.Series.Add(peakSeries);
                }

                // Mean peak force horizontal line
                if (Results.MeanPeakForceKg > 0)
                {
                    // The mean line is added only when the mean is positive, so an all-zero result
                    // shows no reference line.
                    model.Annotations.Add(new LineAnnotation
                    {
                        Type = LineAnnotationType.Horizontal,
                        Y = Results.MeanPeakForceKg,
                        Color = OxyColor.FromAColor(150, OxyColors.DarkGray),
                        StrokeThickness = 1.5,
                        LineStyle = LineStyle.Dash,
                        Text = $"Ø {Results.MeanPeakForceKg:F1} kg",
                        TextColor = OxyColors.DarkGray,
                        TextHorizontalAlignment = OxyPlot.HorizontalAlignment.Right
                    });
                }
            }

            // Passing true to InvalidatePlot makes the view update its data as well as redraw.
            plotForce.Model = model;
            plotForce.InvalidatePlot(true);
        }
    }
}
