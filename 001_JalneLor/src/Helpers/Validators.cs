using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Controls;
using System.Windows.Media;

namespace JalneLor.Helpers
{
    // checks of the visit's fields as they are typed; a field that doesn't hold a valid value is marked red
    internal static class Validators
    {
        internal static bool IsDecimal(TextBox box, out float value)
        {
            return Mark(box, float.TryParse(box.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value));
        }

        internal static bool IsInteger(TextBox box, out int value)
        {
            return Mark(box, int.TryParse(box.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value));
        }

        // systolic/diastolic, e.g. 120/80
        internal static bool IsBloodPressureValid(TextBox box)
        {
            return Mark(box, Regex.IsMatch(box.Text.Trim(), @"^\d{2,3}\s*/\s*\d{2,3}$"));
        }

        private static bool Mark(TextBox box, bool valid)
        {
            if (valid || box.Text.Length == 0)
                box.ClearValue(Control.BorderBrushProperty);
            else
                box.BorderBrush = Brushes.Red;
            return valid;
        }
    }
}
