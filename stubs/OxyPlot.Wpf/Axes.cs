// Stand-in for OxyPlot.Wpf 2.0 (not served; only OxyPlot.Core is): the axis and annotation elements of a Plot,
// each holding the OxyPlot.Core element it stands for.
using System.Windows;
using System.Windows.Media;
using OxyPlot.Axes;

namespace OxyPlot.Wpf
{
    public abstract class Axis : FrameworkElement
    {
        protected Axis(OxyPlot.Axes.Axis element)
        {
            Element = element;
        }

        internal OxyPlot.Axes.Axis Element { get; }

        public string Key
        {
            get => Element.Key;
            set => Element.Key = value;
        }

        public AxisPosition Position
        {
            get => Element.Position;
            set => Element.Position = value;
        }

        public double Minimum
        {
            get => Element.Minimum;
            set => Element.Minimum = value;
        }

        public double Maximum
        {
            get => Element.Maximum;
            set => Element.Maximum = value;
        }

        public double MajorTickSize
        {
            get => Element.MajorTickSize;
            set => Element.MajorTickSize = value;
        }

        public LineStyle MajorGridlineStyle
        {
            get => Element.MajorGridlineStyle;
            set => Element.MajorGridlineStyle = value;
        }

        public Color MajorGridlineColor
        {
            get => Element.MajorGridlineColor.ToColor();
            set => Element.MajorGridlineColor = value.ToOxyColor();
        }

        public string StringFormat
        {
            get => Element.StringFormat;
            set => Element.StringFormat = value;
        }

        public string Title
        {
            get => Element.Title;
            set => Element.Title = value;
        }

        public double TitleFontSize
        {
            get => Element.TitleFontSize;
            set => Element.TitleFontSize = value;
        }
    }

    public class LinearAxis : Axis
    {
        public LinearAxis()
            : base(new OxyPlot.Axes.LinearAxis())
        {
        }
    }

    public class DateTimeAxis : Axis
    {
        public DateTimeAxis()
            : base(new OxyPlot.Axes.DateTimeAxis())
        {
        }
    }

    public class CategoryAxis : Axis
    {
        public CategoryAxis()
            : base(new OxyPlot.Axes.CategoryAxis())
        {
        }
    }

    public abstract class Annotation : FrameworkElement
    {
        protected Annotation(OxyPlot.Annotations.Annotation element)
        {
            Element = element;
        }

        internal OxyPlot.Annotations.Annotation Element { get; }
    }

    public class LineAnnotation : Annotation
    {
        private readonly OxyPlot.Annotations.LineAnnotation line;

        public LineAnnotation()
            : this(new OxyPlot.Annotations.LineAnnotation())
        {
        }

        private LineAnnotation(OxyPlot.Annotations.LineAnnotation line)
            : base(line)
        {
            this.line = line;
        }

        public OxyPlot.Annotations.LineAnnotationType Type
        {
            get => line.Type;
            set => line.Type = value;
        }

        public Color Color
        {
            get => line.Color.ToColor();
            set => line.Color = value.ToOxyColor();
        }

        public LineStyle LineStyle
        {
            get => line.LineStyle;
            set => line.LineStyle = value;
        }

        public double StrokeThickness
        {
            get => line.StrokeThickness;
            set => line.StrokeThickness = value;
        }

        public double X
        {
            get => line.X;
            set => line.X = value;
        }

        public string Text
        {
            get => line.Text;
            set => line.Text = value;
        }
    }
}
