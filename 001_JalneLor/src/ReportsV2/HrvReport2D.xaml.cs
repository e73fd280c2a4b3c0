/*
 * Fills a printable heart-rate-variability report from one analysed HrvSegment and its
 * HRPMeasurement, all inside the constructor. The segment and measurement are stored first, and
 * InitializeComponent must run before any named XAML element is touched. The header is then filled
 * from the measurement time, the session's client info and the company name, address and logo read
 * from DBSettings. The heart section writes the numeric HRV fields and feeds the Poincaré, LF/HF
 * bar, heart-rate trend and spectral series. Both plots are then redrawn.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using JalneLor.Analysis;
using JalneLor.Model;

namespace JalneLor.ReportsV2;

public partial class HrvReport2D : UserControl
{
    #region Properties
    internal HrvSegment Results { get; }
    internal HRPMeasurement Measurement { get; }
    #endregion

    #region Constructors
    internal HrvReport2D(HrvSegment s, HRPMeasurement m, string? title = null)
    {
        this.Results = s;
        this.Measurement = m;

        // Required to initialize variables
        InitializeComponent();

        #region General Info
        this.txtTitle.Text = title ?? "";
        this.txtDate.Text = this.Measurement.Time.ToString("dd. MMMM yyyy");
        this.txtClient.Text = Sessions.GetClientInfo();
        
        string name = DBSettings.GetKey("PNAME");
        string address = DBSettings.GetKey("PADRESA");
        var image = DBSettings.GetImage("LOGO");

        this.imgCompany.Source = image;
        this.txtCompanyDetails.Text = $"{name}\n\n{address}";
        #endregion

        #region Heart Variables
        this.txtHR.Text = $"{s?.HR:F0} tepů/min";
        // The quality line appears only when a verdict exists and is not Ok, and any reasons are
        // joined after a dash, as in "Kvalita signálu: X — a, b"; otherwise txtQuality keeps its
        // XAML visibility.
        if (s?.Quality is not null && s.Quality.Verdict != Analysis.Ecg.EcgVerdict.Ok)
        {
            this.txtQuality.Text = $"Kvalita signálu: {s.Quality.VerdictText}" + (s.Quality.Reasons.Count > 0 ? $" — {string.Join(", ", s.Quality.Reasons)}" : "");
            this.txtQuality.Visibility = System.Windows.Visibility.Visible;
        }
        this.txtSDNN.Text = $"{s?.SDNN:F1} ms";
        this.txtRMSSD.Text = $"{s?.RMSSD:F1} ms";
        this.txtNN50.Text = $"{s?.NN50:F1} %";
        this.txtNN20.Text = $"{s?.NN20:F1} %";

        // The shown total is HF plus LF only, without VLF, and a null segment gives 0; for
        // example, HF 400 and LF 600 print "1000 ms²".
        this.txtTP.Text = $"{((s?.HF ?? 0) + (s?.LF ?? 0)):F0} ms²";
        this.txtHF.Text = $"{s?.HF:F0} ms²";
        this.txtLF.Text = $"{s?.LF:F0} ms²";
        this.txtVLF.Text = $"{s?.VLF:F0} ms²";
        this.txtLFHF.Text = $"{s?.Ratio_LF_HF:F1}";

        var heartData = BTHrvTest.GetPoincarePlot(s);
        this.seriesScatter.ItemsSource = heartData.points;
        // The centre line is the identity y = x from minX to maxX, and both axes get that same
        // range, so the scatter sits on a square grid.
        this.seriesCenterline.ItemsSource = new List<OxyPlot.DataPoint>()
        {
            new OxyPlot.DataPoint(heartData.minX, heartData.minX),
            new OxyPlot.DataPoint(heartData.maxX, heartData.maxX)
        };
        this.pAxisX.Minimum = this.pAxisY.Minimum = heartData.minX;
        this.pAxisX.Maximum = this.pAxisY.Maximum = heartData.maxX;

        this.seriesLF.ItemsSource = new List<OxyPlot.Series.BarItem>()
        {
            new OxyPlot.Series.BarItem(s?.LF ?? 0,-1)
        };
        this.seriesHF.ItemsSource = new List<OxyPlot.Series.BarItem>()
        {
            new OxyPlot.Series.BarItem(s?.HF ?? 0,-1)
        };
        // The trend plots each beat's Position divided by 1000 against its iHR, so a Position of
        // 2500 lands at x = 2.5.
        this.seriesHR.ItemsSource = s.HeartBeats.Select(x => new OxyPlot.DataPoint(x.Position / 1000d, x.iHR)).ToList();
        // The secondary axis is padded 10% below the lowest and above the highest iHR, so values
        // from 60 to 90 give an axis from 54 to 99.
        this.pAxisY2.Minimum = s.HeartBeats.Min(x => x.iHR) * 0.9;
        this.pAxisY2.Maximum = s.HeartBeats.Max(x => x.iHR) * 1.1;

        this.seriesLF2.InterpolationAlgorithm = OxyPlot.InterpolationAlgorithms.CanonicalSpline;
        this.seriesHF2.InterpolationAlgorithm = OxyPlot.InterpolationAlgorithms.CanonicalSpline;
        // The spectrogram is computed from the segment's heat map, and its LF and HF lists feed
        // the two spline-smoothed series.
        var spectral = BTHrvSpectral.GetSpectrogram(s.GetHeatMap(), s);
        this.seriesLF2.ItemsSource = spectral.Lf;
        this.seriesHF2.ItemsSource = spectral.Hf;

        // Passing true makes each plot re-read its series ItemsSource, which was assigned in code
        // after the plot was created.
        this.plot_Poincare.InvalidatePlot(true);
        this.plot_HR.InvalidatePlot(true);
        #endregion
    }
    #endregion
}
