using JalneLor.Analysis.Ecg;

namespace JalneLor.Analysis
{
    internal static class MedianExtensions
    {
        /// <summary>Medián celých čísel (NaN pro prázdnou řadu).</summary>
        public static double Median(this IEnumerable<int> values) => EcgMath.Median(values);

        /// <summary>Medián hodnot vybraných z prvků (např. délek intervalů).</summary>
        public static double Median<T>(this IEnumerable<T> source, Func<T, int> selector) => EcgMath.Median(source.Select(selector));
    }
}
