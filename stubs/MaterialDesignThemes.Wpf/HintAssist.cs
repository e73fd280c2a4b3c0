// Stands in for MaterialDesignThemes.Wpf.HintAssist (package not served): the attached Hint and IsFloating the
// program's XAML sets. Without the Material Design styles nothing draws them; they only hold the values.
using System.Windows;

namespace MaterialDesignThemes.Wpf
{
    public static class HintAssist
    {
        public static readonly DependencyProperty HintProperty = DependencyProperty.RegisterAttached("Hint", typeof(object),
            typeof(HintAssist), new PropertyMetadata(null));

        public static readonly DependencyProperty IsFloatingProperty = DependencyProperty.RegisterAttached("IsFloating", typeof(bool),
            typeof(HintAssist), new PropertyMetadata(false));

        public static object GetHint(DependencyObject element) => element.GetValue(HintProperty);

        public static void SetHint(DependencyObject element, object value) => element.SetValue(HintProperty, value);

        public static bool GetIsFloating(DependencyObject element) => (bool)element.GetValue(IsFloatingProperty);

        public static void SetIsFloating(DependencyObject element, bool value) => element.SetValue(IsFloatingProperty, value);
    }
}
