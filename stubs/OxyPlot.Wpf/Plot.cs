// Stand-in for OxyPlot.Wpf 2.0 (not served; only OxyPlot.Core is): Plot and PlotView, the WPF hosts of an
// OxyPlot.Core PlotModel. Plot builds its model from the Series, Axes and Annotations given in XAML or code;
// nothing is drawn.
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://oxyplot.org/wpf", "OxyPlot.Wpf")]

namespace OxyPlot.Wpf
{
    /// <summary>Shows a PlotModel made in code.</summary>
    public class PlotView : Control
    {
        public static readonly DependencyProperty ModelProperty =
            DependencyProperty.Register(nameof(Model), typeof(PlotModel), typeof(PlotView));

        public PlotModel Model
        {
            get => (PlotModel)GetValue(ModelProperty);
            set => SetValue(ModelProperty, value);
        }

        /// <summary>Updates the model (its series read their ItemsSource again when updateData is true).</summary>
        public void InvalidatePlot(bool updateData = true)
        {
            ((IPlotModel)Model)?.Update(updateData);
        }
    }

    /// <summary>A plot declared in XAML: its model is built from Series, Axes and Annotations.</summary>
    [ContentProperty(nameof(Series))]
    public class Plot : Control
    {
        private readonly PlotModel model = new PlotModel();

        public Plot()
        {
            Series.CollectionChanged += OnElementsChanged;
            Axes.CollectionChanged += OnElementsChanged;
            Annotations.CollectionChanged += OnElementsChanged;
        }

        public ObservableCollection<Series> Series { get; } = new ObservableCollection<Series>();

        public ObservableCollection<Axis> Axes { get; } = new ObservableCollection<Axis>();

        public ObservableCollection<Annotation> Annotations { get; } = new ObservableCollection<Annotation>();

        public string Title
        {
            get => model.Title;
            set => model.Title = value;
        }

        public double TitleFontSize
        {
            get => model.TitleFontSize;
            set => model.TitleFontSize = value;
        }

        public Thickness PlotMargins
        {
            get => new Thickness(model.PlotMargins.Left, model.PlotMargins.Top, model.PlotMargins.Right, model.PlotMargins.Bottom);
            set => model.PlotMargins = new OxyThickness(value.Left, value.Top, value.Right, value.Bottom);
        }

        public bool IsLegendVisible
        {
            get => model.IsLegendVisible;
            set => model.IsLegendVisible = value;
        }

        public Color PlotAreaBorderColor
        {
            get => model.PlotAreaBorderColor.ToColor();
            set => model.PlotAreaBorderColor = value.ToOxyColor();
        }

        public Color TextColor
        {
            get => model.TextColor.ToColor();
            set => model.TextColor = value.ToOxyColor();
        }

        /// <summary>Rebuilds the model from the elements and updates it.</summary>
        public void InvalidatePlot(bool updateData = true)
        {
            model.Axes.Clear();
            model.Series.Clear();
            model.Annotations.Clear();
            model.DefaultFontSize = FontSize;
            foreach (var axis in Axes)
            {
                model.Axes.Add(axis.Element);
            }
            foreach (var series in Series)
            {
                series.Sync();
                model.Series.Add(series.Element);
            }
            foreach (var annotation in Annotations)
            {
                model.Annotations.Add(annotation.Element);
            }
            ((IPlotModel)model).Update(updateData);
        }

        // The elements become logical children, so that their bindings see the plot's DataContext.
        private void OnElementsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            foreach (var item in e.OldItems ?? Array.Empty<object>())
            {
                RemoveLogicalChild(item);
            }
            foreach (var item in e.NewItems ?? Array.Empty<object>())
            {
                AddLogicalChild(item);
            }
        }
    }

    internal static class ColorExtensions
    {
        public static OxyColor ToOxyColor(this Color color) => OxyColor.FromArgb(color.A, color.R, color.G, color.B);

        public static Color ToColor(this OxyColor color) => Color.FromArgb(color.A, color.R, color.G, color.B);
    }
}
