/*
 * Shows a filtered ECG trace in a sliding window of WindowSize samples, lets the user add or
 * remove beat marks with mouse clicks, and writes those marks back as events. ECG builds an
 * ECGPlotModel in its constructor. On Loaded it awaits SetupModel, which loads and filters the
 * stream and creates the plot, and then it sizes the slider and draws the RR strip. Slider moves
 * and clicks both redraw through Update. Edits stay in the model's additions and removals sets and
 * reach Data.Events only when CommitChanges runs.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using JalneLor.Analysis;
using JalneLor.Device;

namespace JalneLor.Components.HRV;

public partial class ECG : UserControl
{
    public ECG(BTRawData data, HrvSegment hrvSegment, int segment)
    {
        InitializeComponent();
        SegNo = segment;
        HrvSegment = hrvSegment;
        Data = data;
        DataContext = Model = new ECGPlotModel(data, HrvSegment);
        txtLabel.Text = $"EKG segment {SegNo}{Environment.NewLine}{Environment.NewLine}TF: {HrvSegment.HR:F0}";
    }

    public HrvSegment HrvSegment { get; }

    public BTRawData Data { get; }

    private int SegNo { get; }
    internal ECGPlotModel Model { get; }

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        // SetupModel must finish before the slider range is set, because it creates DataEcg and
        // PlotModel, which Update needs. The sample count it returns is the span ShowRR scales its
        // strip to.
        int length = await Model.SetupModel();
        sliderTime.Maximum = Model.LengthMs;
        ecgPlot.ShowRR(HrvSegment, Data, length);
    }

    private void sliderTime_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        Model.Update(sliderTime.Value);
    }

    internal void CommitChanges()
    {
        Model.Commit();
    }
}

internal class ECGPlotModel : INotifyPropertyChanged
{
    public BTRawData Data { get; }
    public HrvSegment Segment { get; private set; }
    public BTStream DataEcg { get; private set; }
    public PlotModel PlotModel { get; private set; }
    private const int WindowSize = 10000;
    /// <summary>
    /// Sample positions of beats the user added or removed, kept sorted so that Update can query a
    /// range of removals with GetViewBetween.
    /// </summary>
    private SortedSet<int> additions = [], removals = [];
    public int posMs;

    public ECGPlotModel(BTRawData data, HrvSegment hrvSegment)
    {
        Data = data;
        Segment = hrvSegment;
        additions = Data.GetAdditions();
        removals = Data.GetRemovals();
    }

    /// <summary>
    /// This is the last valid window start. For example, 25000 samples give a slider maximum of
    /// 15000, and data shorter than the window clamps to 0.
    /// </summary>
    internal double LengthMs => Math.Max(0, (DataEcg?.Data?.Length ?? 0) - WindowSize);

    internal async Task<int> SetupModel()
    {
        DataEcg = new BTECGStream(Data);
        await DataEcg.CopyDataInterpolated(Data.DataECG, Data.PacketsECG);
        // Filtering runs on the interpolated copy, so the plot shows filtered values.
        await DataEcg.FilterDataAsync(0.05, 50);

        PlotModel = new PlotModel();

        PlotModel.Axes.Add(new LinearAxis
        {
            Position = AxisPosition.Left,
            IsZoomEnabled = false,
            IsPanEnabled = false
        });

        PlotModel.Axes.Add(new TimeSpanAxis
        {
            Position = AxisPosition.Bottom,
            IsZoomEnabled = false,
            IsPanEnabled = false,
        });

        PlotModel.Series.Add(new LineSeries() { LineStyle = LineStyle.Solid, MarkerType = MarkerType.None });

        // PlotModel is replaced here after DataContext was set, so this notification lets bindings
        // pick up the new instance.
        RaisePropertyChanged(nameof(PlotModel));

        // Draws the first window before click handling is attached.
        Update(0);

        PlotModel.MouseDown += MyPlotModel_MouseDown;
       
        return DataEcg.Data.Length;
    }

    internal void Commit()
    {
        // Keeps every other event type and drops all earlier add and remove events, so the two
        // sets fully replace them instead of adding duplicates.
        List<HRVEvent> revents = Data.Events.Where(x => x.Type != HREventType.AddBeat && x.Type != HREventType.RemoveBeat).ToList();
        foreach (int addition in additions)
        {
            revents.Add(new HRVEvent() { Type = HREventType.AddBeat, SamplePos = addition });
        }
        foreach (int removal in removals)
        {
            revents.Add(new HRVEvent() { Type = HREventType.RemoveBeat, SamplePos = removal });
        }
        Data.Events = revents;
    }

    internal void Update(double position)
    {
        // The position serves both as the first sample index and as milliseconds, so samples are
        // drawn one millisecond apart.
        posMs = (int)position;

        lock (PlotModel.SyncRoot)
        {
            LineSeries series = (LineSeries)PlotModel.Series[0];
            series.Points.Clear();
            int start = posMs;
            // The window includes both ends, so up to WindowSize + 1 points are drawn. Near the
            // end it stops at the last sample: posMs 5000 with 12000 samples draws indices 5000 to
            // 11999.
            int end = Math.Min(DataEcg.Data.Length - 1, posMs + WindowSize);
            for (int i = start; i <= end; i++)
            {
                series.Points.Add(new DataPoint(TimeSpanAxis.ToDouble(TimeSpan.FromMilliseconds(i)), DataEcg.Data[i]));
            }

            PlotModel.Annotations.Clear();

            for (int i = 0; i < Segment.HeartBeats.Count; i++)
            {
                HeartBeat item = Segment.HeartBeats[i];
                // Only beats after start and up to end get a marker, so a beat exactly at start is
                // skipped.
                if (item.Position > start && item.Position <= end)
                {
                    // A detected beat is hidden when any removal lies within 200 of it, bounds
                    // included, so a right click need not hit the beat exactly.
                    if (!removals.GetViewBetween(item.Position - 200, item.Position + 200).Any())
                    {
                        PlotModel.Annotations.Add(new LineAnnotation
                        {
                            Type = LineAnnotationType.Vertical,
                            Color = OxyColors.Red,
                            LineStyle = LineStyle.Dot,
                            StrokeThickness = 2,
                            X = TimeSpanAxis.ToDouble(TimeSpan.FromMilliseconds(item.Position))
                        });
                    }
                }
            }

            // Added beats are dashed so they stand apart from the dotted detected beats.
            foreach (int item2 in additions.Where(x => x > start && x <= end))
            {
                PlotModel.Annotations.Add(new LineAnnotation
                {
                    Type = LineAnnotationType.Vertical,
                    Color = OxyColors.Red,
                    LineStyle = LineStyle.Dash,
                    StrokeThickness = 2,
                    X = TimeSpanAxis.ToDouble(TimeSpan.FromMilliseconds(item2))
                });
            }
        }

        PlotModel.InvalidatePlot(updateData: true);
    }

    internal void MyPlotModel_MouseDown(object sender, OxyMouseDownEventArgs ex)
    {
        // Converts the screen click into data coordinates through both axes, then back to a
        // position in milliseconds.
        Axis xAxis = PlotModel.Axes.FirstOrDefault(ax => ax.Position == AxisPosition.Bottom);
        Axis yAxis = PlotModel.Axes.FirstOrDefault(ax => ax.Position == AxisPosition.Left);
        DataPoint dp = Axis.InverseTransform(ex.Position, xAxis, yAxis);
        TimeSpan ts = TimeSpanAxis.ToTimeSpan(dp.X);
        int pos = (int)ts.TotalMilliseconds;

        if (ex.ChangedButton == OxyMouseButton.Left)
        {
            // A new addition is refused if another lies strictly within 200. With 1000 stored, a
            // click at 1150 does nothing, but a click at 1200 is added.
            if (!additions.Any(x => x > pos - 200 && x < pos + 200))
            {
                additions.Add(pos);
            }
        }
        else if (ex.ChangedButton == OxyMouseButton.Right)
        {
            // A right click clears nearby additions and always records a removal at the click,
            // which hides any detected beat within 200 of it.
            additions.RemoveWhere(x => x > pos - 200 && x < pos + 200);
            removals.Add(pos);
        }
        else if (ex.ChangedButton == OxyMouseButton.Middle)
        {
            // A middle click only shows in the title the length of a detected beat within 100 of
            // the click; it changes no marks.
            HeartBeat hb = Segment.HeartBeats.FirstOrDefault(x => x.Position > pos - 100 && x.Position < pos + 100);
            if (hb != null)
            {
                PlotModel.Title = $"Len: {hb.Length}";
            }
            else
            {
                PlotModel.Title = null;
            }
        }

        // Redraws the current window so that new marks show at once.
        Update(posMs);
    }

    public event PropertyChangedEventHandler PropertyChanged;

    protected void RaisePropertyChanged(string property)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
    }
}
