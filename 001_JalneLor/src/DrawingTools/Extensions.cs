using System.Numerics;

namespace JalneLor.DrawingTools
{
    internal static class Extensions
    {
        /// <summary>NaN a ±∞ nahradí nulou (výsledky z prázdných nebo krátkých úseků).</summary>
        public static T EnsureNotNan<T>(this T value) where T : IFloatingPointIeee754<T>
        {
            return T.IsFinite(value) ? value : T.Zero;
        }
    }
}
