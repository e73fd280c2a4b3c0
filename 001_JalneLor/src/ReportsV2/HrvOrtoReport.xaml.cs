/*
 * Builds a report page for an HRV result set with several segments. Header fields come from the
 * measurement time, the session client info and stored company settings. Each of the first three
 * segments then fills its own Poincaré scatter series, orto panel and HR/SDNN text. All segments
 * share one Poincaré plot, and its X and Y axes use a single range that covers every segment, so
 * each cloud is drawn on the same scale.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using Microsoft.Win32;
using JalneLor.Analysis;
using JalneLor.Components.HRV;
using JalneLor.Model;
using OxyPlot;
using OxyPlot.Series;

namespace JalneLor.ReportsV2;

public partial class HrvOrtoReport : UserControl
{
    private JalneLor.Analysis.HRVResults Results { get; }
    private HRPMeasurement Measurement { get; }

    private System.Windows.Media.SolidColorBrush segment1Brush = System.Windows.Media.Brushes.OrangeRed;
    private System.Windows.Media.SolidColorBrush segment2Brush = System.Windows.Media.Brushes.BlueViolet;
    private System.Windows.Media.SolidColorBrush segment3Brush = System.Windows.Media.Brushes.DarkOrange;

    /// <summary>
    /// The parameterless form fills no fields and leaves Results and Measurement null.
    /// </summary>
    public HrvOrtoReport() { InitializeComponent(); }

    internal HrvOrtoReport(JalneLor.Analysis.HRVResults results, HRPMeasurement m)
    {
        Results = results;
        Measurement = m;
        // InitializeComponent has to run before the lines below, because they write to the
        // controls named in XAML.
        InitializeComponent();

        txtDate.Text = Measurement.Time.ToString("dd. MMMM yyyy");
        txtClient.Text = JalneLor.Model.Sessions.GetClientInfo();

        var pname = DBSettings.GetKey("PNAME");
        var padresa = DBSettings.GetKey("PADRESA");
        var logo = DBSettings.GetImage("LOGO");
        imgCompany.Source = logo;
        // Name and address are separated by a blank line.
        txtCompanyDetails.Text = pname + "\n\n" + padresa;

        // CTP em ms²
        txtCTP.Text = $"{results.CumulativeTotalPower:F0} ms²";

        // Atualiza cada segmento
        // e calcula faixa comum de eixos pelo Poincaré de todos os segmentos existentes
        double minPos = double.MaxValue, maxPos = double.MinValue;
        // The range starts inverted so the first segment's min and max replace it. With no
        // segments the axes receive double.MaxValue and double.MinValue.
        var segments = results.Segments;
        for (int i = 0; i < segments.Count; i++)
        {
            var seg = segments[i];
            
            var (pts, min, max) = JalneLor.Analysis.BTHrvTest.GetPoincarePlot(seg);

            minPos = Math.Min(minPos, min);
            // The range is widened before the switch, so segments after the third still affect the
            // axes even though nothing else displays them.
            maxPos = Math.Max(maxPos, max);

            // The segment index picks the scatter series, orto panel, label and brush, in the
            // order I, II, III.
            switch (i)
            {
                case 0:
                    seriesScatter.ItemsSource = pts;
                    orto1.Update(results, seg, "I.", segment1Brush);
                    // A null segment gives empty HR and SDNN text, because the null-conditional
                    // yields null and interpolation prints nothing for it.
                    txtHR1.Text = $"{seg?.HR:F0}";
                    txtSDNN1.Text = $"{seg?.SDNN:F1}";
                    break;
                case 1:
                    seriesScatter2.ItemsSource = pts;
                    orto2.Update(results, seg, "II.", segment2Brush);
                    txtHR2.Text = $"{seg?.HR:F0}";
                    txtSDNN2.Text = $"{seg?.SDNN:F1}";
                    break;
                case 2:
                    seriesScatter3.ItemsSource = pts;
                    orto3.Update(results, seg, "III.", segment3Brush);
                    txtHR3.Text = $"{seg?.HR:F0}";
                    txtSDNN3.Text = $"{seg?.SDNN:F1}";
                    break;
                default:
                    break;
            }
        }

        // Eixos comuns
        pAxisX.Minimum = pAxisY.Minimum = minPos;
        // X and Y share one range, so the identity line drawn next runs along the plot's diagonal.
        pAxisX.Maximum = pAxisY.Maximum = maxPos;
        seriesCenterline.ItemsSource = new List<DataPoint>()
        {
            new DataPoint(minPos, minPos),
            new DataPoint(maxPos, maxPos)
        };

        // Passing true makes OxyPlot re-read the ItemsSource data set above.
        plot_Poincare.InvalidatePlot(true);
    }
}
