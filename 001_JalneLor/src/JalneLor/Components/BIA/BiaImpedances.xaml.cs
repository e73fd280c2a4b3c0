/*
 * Plots the five segment impedance curves of one measurement and puts a text verdict from the
 * plausibility check below the chart. The constructor does all of it in order: it sets smoothing,
 * binds each series, may cap the left axis, and redraws. It then converts the data to a spectrum,
 * checks it against optional earlier spectra, and reuses BiaCheckWarning's summary and colours for
 * the text.
 */
using JalneLor.Analysis;
using static JalneLor.Analysis.BiaPlausibility;
using JalneLor.Device;
using OxyPlot;
using OxyPlot.Wpf;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace JalneLor.Components.BIA;

/// <summary>
/// Interaction logic for BiaImpedances.xaml
/// </summary>
public partial class BiaImpedances : UserControl
{
    internal BiaImpedances(BIAData data, IEnumerable<Spectrum>? history = null, DateTime? time = null)
    {
        InitializeComponent();

        // One Catmull-Rom spline is shared by all series, so every curve is smoothed the same way
        // between measured points.
        var interp = OxyPlot.InterpolationAlgorithms.CatmullRomSpline;
        this.seriesImpLA.InterpolationAlgorithm = interp;
        this.seriesImpRA.InterpolationAlgorithm = interp;
        this.seriesImpLL.InterpolationAlgorithm = interp;
        this.seriesImpRL.InterpolationAlgorithm = interp;
        this.seriesImpT.InterpolationAlgorithm = interp;

        // All five segments must be present, because a missing key throws here, outside the later
        // try block. Select is lazy, so the points are built when the series reads them. Dividing
        // the frequency by 1000 puts the x axis in thousands of the stored unit.
        this.seriesImpLA.ItemsSource = data.Segments[BiaSegmentName.LeftArm].Select(x => new DataPoint(x.Frequency / 1000, x.Impedance));
        this.seriesImpRA.ItemsSource = data.Segments[BiaSegmentName.RightArm].Select(x => new DataPoint(x.Frequency / 1000, x.Impedance));
        this.seriesImpLL.ItemsSource = data.Segments[BiaSegmentName.LeftLeg].Select(x => new DataPoint(x.Frequency / 1000, x.Impedance));
        this.seriesImpRL.ItemsSource = data.Segments[BiaSegmentName.RightLeg].Select(x => new DataPoint(x.Frequency / 1000, x.Impedance));
        this.seriesImpT.ItemsSource = data.Segments[BiaSegmentName.Trunk].Select(x => new DataPoint(x.Frequency / 1000, x.Impedance));

        // A single value above 720 in any segment is enough to set the maximum. Otherwise axisL
        // keeps the range it already had.
        if (data.Segments.Any(x => x.Value.Any(i => i.Impedance > 720)))
        {
            this.axisL.Maximum = 600;
        }

        // Makes the plot re-read the new item sources and the axis limit.
        this.plot_BIA.InvalidatePlot();

        // Kontrola: výsledek je jen zobrazen, nikde se neukládá.
        try
        {
            // The time is passed on to ToSpectrum, and a null history is handed to Check
            // unchanged.
            var result = BiaPlausibility.Check(BiaPlausibility.ToSpectrum(data, time), history);
            // Builds the summary line plus one bullet line per finding, most severe first. For
            // example, one error and one warning give the summary, then the error bullet, then the
            // warning bullet.
            txtCheck.Text = BiaCheckWarning.Summary(result)
                + (result.Findings.Count > 0
                    ? "\n" + string.Join("\n", result.Findings.OrderByDescending(f => f.Severity).Select(f => "• " + f.Text))
                    : "");
            // Uses the overall result severity through BrushFor, so an Info-only result gets
            // InfoBrush here, while the card would show WarningBrush.
            txtCheck.Foreground = BiaCheckWarning.BrushFor(result.Severity);
        }
        catch (Exception ex)
        {
            // Any exception from the conversion or the check becomes label text, so the chart
            // still opens. The text colour is not changed in this case.
            txtCheck.Text = "Kontrola impedancí selhala: " + ex.Message;
        }
    }

    private void btnClose_Click(object sender, RoutedEventArgs e)
    {
        Visibility = Visibility.Collapsed;
    }

    private void btnHelp_Click(object sender, RoutedEventArgs e)
    {
        System.Diagnostics.Process.Start("explorer.exe", "https://wiki.vendor.example/wiki/bia/kontrola-spravnosti-mereni-podle-krivek-impedance/");
    }
}
