/*
 * Maps an icon value to a name by finding the public static field on its type that holds an equal
 * value, then reading that field's IconFontNameAttribute.
 */
using System.Linq;
using System.Reflection;

namespace MaterialDesign.Icons
{
    public static class MaterialIconExtensions
    {
        public static string ToIconFontString(this MaterialIcon icon)
        {
            var fieldInfo = icon.GetType()
                .GetFields(BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly)
                .FirstOrDefault(fi =>
                {
                    var value = fi.GetValue(null);
                    return value is MaterialIcon materialIcon && materialIcon == icon;
                });

            // Returns null if no field matches or the matching field lacks the attribute.
            return fieldInfo?.GetCustomAttribute<IconFontNameAttribute>()?.Name;
        }
    }
}
