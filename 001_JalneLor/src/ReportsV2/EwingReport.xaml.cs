/*
 * Fills a WPF report for an Ewing battery autonomic test from HRVResults and its HRPMeasurement.
 * It hands each result segment to one of three segment controls, chosen by label, then runs
 * EwingScore.Evaluate on the segments and the client's age. The result fills the norms, measured
 * values, grade and points. If the evaluation gives no norm or throws, the evaluation grid is
 * hidden.
 */
using JalneLor.Analysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace JalneLor.ReportsV2
{
    /// <summary>
    /// Ewing Battery autonomic reflex test report.
    /// Displays three test segments,
    /// plus Ewing evaluation table (I/E, E:I, Valsalva, orthostasis)
    /// with norms by age, grade and points.
    /// </summary>
    public partial class EwingReport : UserControl
    {
        internal HRVResults Results { get; }
        internal HRPMeasurement Measurement { get; }

        /// <summary>
        /// This constructor only loads the XAML, so Results and Measurement stay null.
        /// </summary>
        internal EwingReport()
        {
            this.InitializeComponent();
        }

        internal EwingReport(HRVResults results, HRPMeasurement m)
        {
            this.InitializeComponent();
            Results = results;
            Measurement = m;

            // Header
            txtDate.Text = Measurement.Time.ToString("dd. MMMM yyyy");
            txtClient.Text = JalneLor.Model.Sessions.GetClientInfo();

            // Health center info
            string hcName = JalneLor.Model.DBSettings.GetKey("PNAME");
            string hcAdresa = JalneLor.Model.DBSettings.GetKey("PADRESA");
            var hcLogo = JalneLor.Model.DBSettings.GetImage("LOGO");
            imgCompany.Source = hcLogo;
            txtCompanyDetails.Text = $"{hcName}\n\n{hcAdresa}";

            // Hide all segments initially
            EW1.Visibility = Visibility.Collapsed;
            EW2.Visibility = Visibility.Collapsed;
            EW3.Visibility = Visibility.Collapsed;

            // Map segments by label
            foreach (var seg in results.Segments)
            {
                // Labels other than EW1–EW3 map to null and are ignored. If a label repeats,
                // Update runs again on the same control.
                EwingReportSegment? target = seg.Label switch
                {
                    "EW1" => EW1,
                    "EW2" => EW2,
                    "EW3" => EW3,
                    _ => null
                };
                target?.Update(seg);
            }

            // Ewing evaluation table
            try
            {
                // The age comes from the session's current client, not from the measurement. Any
                // exception from here on, including a missing client, is caught and hides the
                // grid.
                float age = JalneLor.Model.Sessions.Client.GetAge();
                var eval = EwingScore.Evaluate(results.Segments, age);

                // A null norm hides the table, since there is nothing to compare against.
                if (eval.Norm == null)
                {
                    gridEval.Visibility = Visibility.Collapsed;
                }
                else
                {
                    decimal[] norm = eval.Norm;
                    txtNormHD1.Text = $"≥ {norm[0]:F0}";
                    txtNormHD2.Text = $"≥ {norm[1]:F2}";
                    txtNormVAL.Text = $"≥ {norm[2]:F2}";
                    txtNormORT.Text = $"≥ {norm[3]:F2}";

                    // A value of exactly zero is shown as an empty cell rather than "0".
                    txtValHD1.Text = eval.IE != 0 ? $"{eval.IE:F1}" : "";
                    txtValHD2.Text = eval.IERatio != 0 ? $"{eval.IERatio:F2}" : "";
                    txtValVAL.Text = eval.ValsalvaRatio != 0 ? $"{eval.ValsalvaRatio:F2}" : "";
                    txtValORT.Text = eval.OrthoRatio != 0 ? $"{eval.OrthoRatio:F2}" : "";

                    txtKAN11.Text = eval.Grade;
                    txtKAN12.Text = eval.PointsText;
                    txtKAN21.Text = eval.Explanation;

                    // A gated evaluation shows its grade in bold firebrick.
                    if (eval.Gated)
                    {
                        txtKAN11.FontWeight = FontWeights.Bold;
                        txtKAN11.Foreground = Brushes.Firebrick;
                    }
                }
            }
            catch { gridEval.Visibility = Visibility.Collapsed; }
        }
    }
}
