// Stand-in for OxyPlot.Wpf 2.0 (not served; only OxyPlot.Core is): the series elements of a Plot. Each holds the
// OxyPlot.Core series it stands for; the Plot hands it ItemsSource and visibility when it rebuilds its model.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace OxyPlot.Wpf
{
    /// <summary>A series of a Plot; ItemsSource (bindable) comes from ItemsControl.</summary>
    public abstract class Series : ItemsControl
    {
        protected Series(OxyPlot.Series.ItemsSeries element)
        {
            Element = element;
        }

        internal OxyPlot.Series.ItemsSeries Element { get; }

        public string Title
        {
            get => Element.Title;
            set => Element.Title = value;
        }

        public bool RenderInLegend
        {
            get => Element.RenderInLegend;
            set => Element.RenderInLegend = value;
        }

        internal void Sync()
        {
            Element.ItemsSource = ItemsSource;
            Element.IsVisible = Visibility == Visibility.Visible;
        }
    }

    public class LineSeries : Series
    {
        private readonly OxyPlot.Series.LineSeries line;

        public LineSeries()
            : this(new OxyPlot.Series.LineSeries())
        {
        }

        protected LineSeries(OxyPlot.Series.LineSeries line)
            : base(line)
        {
            this.line = line;
        }

        public string DataFieldX
        {
            get => line.DataFieldX;
            set => line.DataFieldX = value;
        }

        public string DataFieldY
        {
            get => line.DataFieldY;
            set => line.DataFieldY = value;
        }

        public string YAxisKey
        {
            get => line.YAxisKey;
            set => line.YAxisKey = value;
        }

        public Color Color
        {
            get => line.Color.ToColor();
            set => line.Color = value.ToOxyColor();
        }

        public double StrokeThickness
        {
            get => line.StrokeThickness;
            set => line.StrokeThickness = value;
        }

        public LineStyle LineStyle
        {
            get => line.LineStyle;
            set => line.LineStyle = value;
        }

        public MarkerType MarkerType
        {
            get => line.MarkerType;
            set => line.MarkerType = value;
        }

        public Color MarkerFill
        {
            get => line.MarkerFill.ToColor();
            set => line.MarkerFill = value.ToOxyColor();
        }

        public IInterpolationAlgorithm InterpolationAlgorithm
        {
            get => line.InterpolationAlgorithm;
            set => line.InterpolationAlgorithm = value;
        }
    }

    /// <summary>The band between (X, Y) and (X2, Y2).</summary>
    public class AreaSeries : LineSeries
    {
        private readonly OxyPlot.Series.AreaSeries area;

        public AreaSeries()
            : this(new OxyPlot.Series.AreaSeries())
        {
        }

        private AreaSeries(OxyPlot.Series.AreaSeries area)
            : base(area)
        {
            this.area = area;
        }

        public string DataFieldX2
        {
            get => area.DataFieldX2;
            set => area.DataFieldX2 = value;
        }

        public string DataFieldY2
        {
            get => area.DataFieldY2;
            set => area.DataFieldY2 = value;
        }

        public Color Fill
        {
            get => area.Fill.ToColor();
            set => area.Fill = value.ToOxyColor();
        }
    }

    public class ScatterSeries : Series
    {
        private readonly OxyPlot.Series.ScatterSeries scatter;

        public ScatterSeries()
            : this(new OxyPlot.Series.ScatterSeries())
        {
        }

        private ScatterSeries(OxyPlot.Series.ScatterSeries scatter)
            : base(scatter)
        {
            this.scatter = scatter;
        }

        public MarkerType MarkerType
        {
            get => scatter.MarkerType;
            set => scatter.MarkerType = value;
        }

        public Color MarkerFill
        {
            get => scatter.MarkerFill.ToColor();
            set => scatter.MarkerFill = value.ToOxyColor();
        }

        public double MarkerSize
        {
            get => scatter.MarkerSize;
            set => scatter.MarkerSize = value;
        }
    }

    /// <summary>Bars of BarItem values (ItemsSource) against a CategoryAxis.</summary>
    public class BarSeries : Series
    {
        private readonly OxyPlot.Series.BarSeries bar;

        public BarSeries()
            : this(new OxyPlot.Series.BarSeries())
        {
        }

        private BarSeries(OxyPlot.Series.BarSeries bar)
            : base(bar)
        {
            this.bar = bar;
        }

        public Color FillColor
        {
            get => bar.FillColor.ToColor();
            set => bar.FillColor = value.ToOxyColor();
        }
    }
}
