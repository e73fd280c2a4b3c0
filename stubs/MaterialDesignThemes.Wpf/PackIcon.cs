// Stands in for MaterialDesignThemes.Wpf.PackIcon (package not served): a 24x24 Material Design icon scaled to the
// control's size and filled with its Foreground; the path data comes from the Material.Icons package.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;
using Material.Icons;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]

namespace MaterialDesignThemes.Wpf
{
    public class PackIcon : ContentControl
    {
        public static readonly DependencyProperty KindProperty = DependencyProperty.Register(nameof(Kind), typeof(PackIconKind),
            typeof(PackIcon), new PropertyMetadata(default(PackIconKind), (d, e) => ((PackIcon)d).UpdateGeometry()));

        private readonly Path path = new Path { Width = 24, Height = 24, Stretch = Stretch.None };

        static PackIcon()
        {
            WidthProperty.OverrideMetadata(typeof(PackIcon), new FrameworkPropertyMetadata(16.0));
            HeightProperty.OverrideMetadata(typeof(PackIcon), new FrameworkPropertyMetadata(16.0));
        }

        public PackIcon()
        {
            Focusable = false;
            IsTabStop = false;
            path.SetBinding(Shape.FillProperty, new Binding(nameof(Foreground)) { Source = this });
            Content = new Viewbox { Child = path };
            UpdateGeometry();
        }

        public PackIconKind Kind
        {
            get => (PackIconKind)GetValue(KindProperty);
            set => SetValue(KindProperty, value);
        }

        private void UpdateGeometry()
        {
            var kind = Enum.Parse<MaterialIconKind>(Kind.ToString());
            path.Data = Geometry.Parse(MaterialIconDataProvider.GetData(kind));
        }
    }
}
