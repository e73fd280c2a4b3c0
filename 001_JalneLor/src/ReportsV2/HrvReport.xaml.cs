/*
 * Builds a report page for a single HRV segment, with a table of time- and frequency-domain
 * values, a Poincaré scatter with identity line, LF and HF bars, an instantaneous heart-rate curve
 * and a spectral heat map. The plots declared in XAML get their data through ItemsSource and are
 * refreshed at the end, while the heat map model is built entirely in code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using JalneLor.Analysis;
using JalneLor.Model;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;


namespace JalneLor.ReportsV2;

public partial class HrvReport : UserControl 
{
    internal HrvSegment Results { get; }
    internal HRPMeasurement Measurement { get; }

    internal HrvReport(JalneLor.Analysis.HrvSegment s, HRPMeasurement m, string title=null)
    {
        this.Results = s;
        this.Measurement = m;
        InitializeComponent();

		// A null title shows as empty text.
		this.txtTitle.Text = title ?? "";

        txtDate.Text = Measurement.Time.ToString("dd. MMMM yyyy");
        txtClient.Text = JalneLor.Model.Sessions.GetClientInfo();

        var pname = DBSettings.GetKey("PNAME");
        var padresa = DBSettings.GetKey("PADRESA");
        var logo = DBSettings.GetImage("LOGO");
        imgCompany.Source = logo;
        txtCompanyDetails.Text = pname + "\n\n" + padresa;

        // The text fields use null-conditionals, so a null segment leaves each value empty and
        // only the unit is shown.
        txtHR.Text = $"{s?.HR:F0} tepů/min";
        txtSDNN.Text = $"{s?.SDNN:F1} ms";
        txtRMSSD.Text = $"{s?.RMSSD:F1} ms";
        txtNN50.Text = $"{s?.NN50:F1} %";
        txtNN20.Text = $"{s?.NN20:F1} %";

        // The total shown here is HF plus LF only, with missing values counted as zero; for
        // example, LF 700 and HF 300 give "1000 ms²".
        txtTP.Text = $"{(s?.HF ?? 0) + (s?.LF ?? 0):F0} ms²";
        txtHF.Text = $"{s?.HF:F0} ms²";
        txtLF.Text = $"{s?.LF:F0} ms²";
        txtVLF.Text = $"{s?.VLF:F0} ms²";
        txtLFHF.Text = $"{s?.Ratio_LF_HF:F1}";

        var (pts, min, max) = JalneLor.Analysis.BTHrvTest.GetPoincarePlot(s);

        // P-Plot
        seriesScatter.ItemsSource = pts;
        // Both axes use the same min and max, so this two-point line is the diagonal where
        // successive intervals are equal.
        seriesCenterline.ItemsSource = new List<DataPoint>()
        {
            new DataPoint(min, min),
            new DataPoint(max, max)
        };


        pAxisX.Minimum = pAxisY.Minimum = min;
        pAxisX.Maximum = pAxisY.Maximum = max;

        // LF/HF

        seriesLF.ItemsSource = new List<BarItem>() { new BarItem(s?.LF??0, -1) };
        seriesHF.ItemsSource = new List<BarItem>() { new BarItem(s?.HF ?? 0, -1) };

        // HR

        seriesHR.InterpolationAlgorithm = OxyPlot.InterpolationAlgorithms.CanonicalSpline;
        // From here on s is dereferenced directly, so the segment must be non-null.
        seriesHR.ItemsSource = s.HeartBeats.Select(x => new DataPoint(x.Position / 1000.0, x.iHR)).ToList();
        pAxisY2.Minimum = s.HeartBeats.Min(x => x.iHR) * 0.9;
        // The y axis pads the observed iHR range by 10% on each side; beats from 60 to 90 give an
        // axis from 54 to 99.
        pAxisY2.Maximum = s.HeartBeats.Max(x => x.iHR) * 1.1;

        // Heatmap - super simple...

        var model = new PlotModel();
        // The reversed gray palette maps 0 to the light end and 50000 to the dark end.
        model.Axes.Add(new LinearColorAxis { Palette = OxyPalettes.Gray(256).Reverse(), Minimum = 0, Maximum = 50000 });
        model.Axes.Add(new LinearAxis
        {
            Position = AxisPosition.Bottom,
            Minimum = 0,
            Maximum = 100,
            AxislineColor= OxyColors.LightGray,
            TextColor= OxyColors.LightGray
        });
        // The 0.04 to 0.4 range covers the standard LF and HF frequency bands.
        model.Axes.Add(new LinearAxis
        {
            Position = AxisPosition.Left,
            Minimum = 0.04,
            Maximum = 0.4,
            MajorStep = 0.1,
            AxislineColor = OxyColors.LightGray,
            TextColor = OxyColors.LightGray
        });

        // The series extent matches the axis ranges, so the data grid is stretched over the whole
        // plot area.
        var heatMapSeries = new HeatMapSeries
        {
            X0 = 0,
            X1 = 100,
            Y0 = 0.04,
            Y1 = 0.4,
            Interpolate = true,
            RenderMethod = HeatMapRenderMethod.Bitmap,
            Data = BTHrvSpectral.Interpolate(s.GetHeatMap(), 500, 200)
        };

        model.Series.Add(heatMapSeries);
        // This dashed line at 0.15 marks the boundary between the LF and HF bands. Its x end of
        // 300 lies beyond the axis maximum of 100, so it spans the full width.
        model.Series.Add(new LineSeries
        {
            Color = OxyColors.DarkGray,
            StrokeThickness = 1,
            LineStyle = LineStyle.LongDash,
            MarkerType = MarkerType.None,
            ItemsSource = new List<DataPoint>()
            {
                new DataPoint(0, 0.15),
                new DataPoint(300, 0.15)
            }
        });

        // The heat map plot receives the model built here, while the plots refreshed below keep
        // their XAML-defined models.
        plotHeatmap.Model = model;
        this.plotHeatmap.InvalidatePlot(true);

        this.plot_Poincare.InvalidatePlot(true);
        this.plot_HR.InvalidatePlot(true);
    }
}
