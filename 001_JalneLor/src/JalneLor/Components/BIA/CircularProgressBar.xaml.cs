using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace JalneLor.Components.BIA
{
    /// <summary>
    /// Průběh jako kruhový oblouk: Value mezi Minimum a Maximum, začíná nahoře a roste po směru hodin.
    /// </summary>
    public partial class CircularProgressBar : UserControl
    {
        public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register(nameof(Minimum), typeof(double),
            typeof(CircularProgressBar), new PropertyMetadata(0.0, Redraw));

        public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(nameof(Maximum), typeof(double),
            typeof(CircularProgressBar), new PropertyMetadata(100.0, Redraw));

        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(nameof(Value), typeof(double),
            typeof(CircularProgressBar), new PropertyMetadata(0.0, Redraw));

        private const double R = 45;

        public CircularProgressBar()
        {
            InitializeComponent();
        }

        public double Minimum
        {
            get => (double)GetValue(MinimumProperty);
            set => SetValue(MinimumProperty, value);
        }

        public double Maximum
        {
            get => (double)GetValue(MaximumProperty);
            set => SetValue(MaximumProperty, value);
        }

        public double Value
        {
            get => (double)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        private static void Redraw(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var bar = (CircularProgressBar)d;
            if (bar.arc == null)
            {
                return;
            }
            double span = bar.Maximum - bar.Minimum;
            double part = span > 0 ? Math.Clamp((bar.Value - bar.Minimum) / span, 0, 0.9999) : 0;
            if (part <= 0)
            {
                bar.arc.Data = null;
                return;
            }
            double angle = part * 2 * Math.PI;
            var end = new Point(50 + R * Math.Sin(angle), 50 - R * Math.Cos(angle));
            var figure = new PathFigure { StartPoint = new Point(50, 50 - R) };
            figure.Segments.Add(new ArcSegment(end, new Size(R, R), 0, part > 0.5, SweepDirection.Clockwise, true));
            bar.arc.Data = new PathGeometry(new[] { figure });
        }
    }
}
