/*
 * Builds a client trend report. It fills the header with today's date, the client identifier, the
 * company name, address and logo, then loads recent body-composition and HRV measurements from the
 * database and binds them, oldest first, to three plots. Any exception is logged, leaving the
 * control with whatever was set before the failure.
 */
using JalneLor.Analysis;
using JalneLor.Device;
using JalneLor.Model;
using OxyPlot;
using OxyPlot.Axes;
using System.Windows.Controls;

namespace JalneLor.ReportsV2.Trendy;

/// <summary>
/// Interaction logic for BasicTrendOld.xaml
/// </summary>
public partial class BasicTrendOld : UserControl
{
    /// <summary>
    /// Only loads the XAML, so SessionsList stays null and no plot data is set.
    /// </summary>
    public BasicTrendOld() {
        InitializeComponent();
    }

    /// <summary>
    /// Set once by the internal constructor.
    /// </summary>
    internal List<Session> SessionsList { get; }

    internal BasicTrendOld(List<Session> sl, int clientId) {
        InitializeComponent();
        this.SessionsList = sl;
        try {
            txtDate.Text = DateTime.Now.ToString("dd. MMMM yyyy");
            txtClient.Text = Sessions.Client?.PrivateData?.Identifier;
            var companyName = DBSettings.GetKey("PNAME");
            var companyAddress = DBSettings.GetKey("PADRESA");
            var logo = DBSettings.GetImage("LOGO");
            imgCompany.Source = logo;
            txtCompanyDetails.Text = companyName + "\n\n" + companyAddress;
            using (var m = DB.GetModel()) {
                // Takes the newest ten non-deleted measurements that have results, then reorders
                // them ascending in memory so time runs left to right. Entries whose GetBiaResults
                // is null are dropped after the Take, so fewer than ten may remain.
                var bioResults = m.BIAMeasurements
                    .Where(x => x.Session.Client.Id == clientId && x.Results != null && x.Smazano == false)
                    .OrderByDescending(x => x.Time)
                    .Take(10)
                    .ToList()
                    .OrderBy(x => x.Time)
                    .ToList()
                    .Select(x => (x, x.GetBiaResults()))
                    .Where(x => x.Item2 != null)
                    .ToList();
                // With two or fewer results it returns early, so no series are filled and the
                // InvalidatePlot calls are skipped. Three results proceed.
                if (bioResults.Where(x => x.Item2 != null).Count() <= 2)
                    return;
                var weights = bioResults.Select(x => (x.Item1, x.Item2.Weight));
                seriesLow1.ItemsSource = weights.Select(x => new DataPoint(DateTimeAxis.ToDouble(x.Item1.Time), x.Item2)).ToList();
                var maxMeasured = weights.Max(x => x.Item2);
                // Adds 20% headroom on the first axis, so a heaviest weight of 80 gives 96.
                pAxisY1a.Maximum = maxMeasured * 1.2;
                pAxisY2a.Maximum = maxMeasured;
                seriesIcw1.ItemsSource = bioResults.Select(x => new AreaPoint {
                    X = DateTimeAxis.ToDouble(x.Item1.Time),
                    Y = 0,
                    Y2 = x.Item2.ICW
                }).ToList();
                // Stacks ECW on top of the ICW band. For ICW 25 and ECW 15 this fills 25 to 40, so
                // the top edge is total water.
                seriesEcw1.ItemsSource = bioResults.Select(x => new AreaPoint {
                    X = DateTimeAxis.ToDouble(x.Item1.Time),
                    Y = x.Item2.ICW,
                    Y2 = x.Item2.ICW + x.Item2.ECW
                }).ToList();

                seriesFat2.ItemsSource = bioResults.Select(x => new DataPoint(DateTimeAxis.ToDouble(x.Item1.Time), x.Item2.Fat)).ToList();
                seriesMuscl2.ItemsSource = bioResults.Select(x => new DataPoint(DateTimeAxis.ToDouble(x.Item1.Time), x.Item2.Muscle)).ToList();


                // Selects only HRV_L_S_L analyses, with the same newest-ten-then-ascending
                // ordering and no minimum count.
                var hrvResults = m.HRPMeasurements
                    .Where(x => x.Session.Client.Id == clientId && x.Results != null && x.Smazano == false && x.Analysis == HRPDefaultAnalysis.HRV_L_S_L)
                    .OrderByDescending(x => x.Time)
                    .Take(10)
                    .ToList()
                    .OrderBy(x => x.Time)
                    .Select(x => (x, x.GetResults<HRVResults>()))
                    .ToList();
                seriesCTP3.ItemsSource = hrvResults.Select(x => new DataPoint(DateTimeAxis.ToDouble(x.Item1.Time), x.Item2.CumulativeTotalPower)).ToList();
            }
            plot_1.InvalidatePlot();
            plot_2.InvalidatePlot();
            plot_3.InvalidatePlot();
        }
        catch (Exception ex) {
            // Logs any failure under "basic trends".
            Errors.Log("basic trends", ex);
        }
    }
}
