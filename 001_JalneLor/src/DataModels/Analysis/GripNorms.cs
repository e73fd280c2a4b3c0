/*
 * Gives hand-grip strength norms by sex and age. Two tables of five centiles at 5-year nodes from
 * 20 to 90 are interpolated linearly by CentilesAt. Bands samples them at band midpoints, and
 * Percentile turns a measured value into a centile. Compare combines these into the patient's own
 * band and centiles, the band whose median is nearest the measured value, a weakness flag from the
 * sex cutoff, and a sentence for the report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalneLor.ReportsV2.Combined;

namespace JalneLor.Analysis
{
    /// <summary>
    /// Normativy handgrip testu. Tabulka P10/P25/P50/P75/P90 (kg) pro muže a
    /// ženy podle věku (uzly po 5 letech, 20–90 let), mezi uzly lineární
    /// interpolace. Slabost: muži pod 27 kg, ženy pod 16 kg.
    /// </summary>
    public static class GripNorms
    {
        public const string Source = "Dodds RM et al. 2014, PLoS ONE 9(12): e113637";

        /// <summary>
        /// Weakness is judged only against these fixed cutoffs, whatever the age; Compare uses
        /// strict less-than, so exactly 27 kg for a man is not weak.
        /// </summary>
        public const double WeaknessCutoffMenKg = 27d;
        public const double WeaknessCutoffWomenKg = 16d;

        /// <summary>
        /// Keys must stay sorted, and each array must keep P10, P25, P50, P75, P90 order, because
        /// CentilesAt takes the first and last keys as the range and Percentile reads entries by
        /// position.
        /// </summary>
        private static readonly SortedDictionary<int, double[]> Men = new SortedDictionary<int, double[]>
        {
            // age: { P10, P25, P50, P75, P90 } in kg
            { 20, new[] { 30d, 35d, 40d, 46d, 52d } },
            { 25, new[] { 36d, 41d, 48d, 55d, 61d } },
            { 30, new[] { 38d, 44d, 51d, 58d, 64d } },
            { 35, new[] { 39d, 45d, 51d, 58d, 64d } },
            { 40, new[] { 38d, 44d, 50d, 57d, 63d } },
            { 45, new[] { 36d, 42d, 49d, 56d, 61d } },
            { 50, new[] { 35d, 41d, 48d, 54d, 60d } },
            { 55, new[] { 34d, 40d, 47d, 53d, 59d } },
            { 60, new[] { 33d, 39d, 45d, 51d, 56d } },
            { 65, new[] { 31d, 37d, 43d, 48d, 53d } },
            { 70, new[] { 29d, 34d, 39d, 44d, 49d } },
            { 75, new[] { 26d, 31d, 35d, 41d, 45d } },
            { 80, new[] { 23d, 27d, 32d, 37d, 42d } },
            { 85, new[] { 19d, 24d, 29d, 33d, 38d } },
            { 90, new[] { 16d, 20d, 25d, 29d, 33d } }
        };

        private static readonly SortedDictionary<int, double[]> Women = new SortedDictionary<int, double[]>
        {
            { 20, new[] { 21d, 24d, 28d, 32d, 36d } },
            { 25, new[] { 23d, 26d, 30d, 35d, 38d } },
            { 30, new[] { 24d, 27d, 31d, 35d, 39d } },
            { 35, new[] { 23d, 27d, 31d, 35d, 39d } },
            { 40, new[] { 23d, 27d, 31d, 35d, 39d } },
            { 45, new[] { 22d, 26d, 30d, 34d, 38d } },
            { 50, new[] { 21d, 25d, 29d, 33d, 37d } },
            { 55, new[] { 19d, 23d, 28d, 32d, 35d } },
            { 60, new[] { 18d, 22d, 27d, 31d, 34d } },
            { 65, new[] { 17d, 21d, 25d, 29d, 33d } },
            { 70, new[] { 16d, 20d, 24d, 27d, 31d } },
            { 75, new[] { 14d, 18d, 21d, 25d, 28d } },
            { 80, new[] { 13d, 16d, 19d, 23d, 26d } },
            { 85, new[] { 11d, 14d, 17d, 20d, 23d } },
            { 90, new[] { 9d, 11d, 14d, 17d, 20d } }
        };

        private static SortedDictionary<int, double[]> Table(bool female) => female ? Women : Men;

        /// <summary>P10/P25/P50/P75/P90 pro pohlaví a věk (lineární interpolace mezi uzly; mimo rozsah se použijí krajní uzly).</summary>
        public static double[] CentilesAt(bool female, double age)
        {
            var table = Table(female);
            // Ages outside 20–90 use the end nodes, so a 95-year-old gets the 90 row and the lo
            // and hi lookups below always find a node.
            age = Math.Clamp(age, table.Keys.First(), table.Keys.Last());

            int lo = table.Keys.Where(k => k <= age).Max();
            int hi = table.Keys.Where(k => k >= age).Min();
            // On an exact node the row is cloned, so callers cannot change the shared table.
            if (lo == hi)
                return (double[])table[lo].Clone();

            // Example: a man aged 62 gives lo 60, hi 65 and t 0.4, so P50 is 45 + (43 − 45)·0.4 =
            // 44.2 kg.
            double t = (age - lo) / (hi - lo);
            return table[lo].Zip(table[hi], (a, b) => a + (b - a) * t).ToArray();
        }

        /// <summary>Věková pásma 20–24 … 85–89 s P10/P50/P90 uprostřed pásma – pro graf a tabulku věkových kategorií.</summary>
        public static List<GripBand> Bands(bool female)
        {
            var list = new List<GripBand>();
            // This makes fourteen bands, 20–24 to 85–89, each sampled at its midpoint; for
            // example, 22.5 lies halfway between the 20 and 25 rows, giving a male P50 of 44 kg.
            for (int from = 20; from < 90; from += 5)
            {
                var c = CentilesAt(female, from + 2.5);
                list.Add(new GripBand
                {
                    Label = $"{from}–{from + 4}",
                    AgeFrom = from,
                    P10Kg = Math.Round(c[0], 1),
                    P50Kg = Math.Round(c[2], 1),
                    P90Kg = Math.Round(c[4], 1)
                });
            }
            return list;
        }

        /// <summary>Percentil naměřené hodnoty lineární interpolací mezi P10–P25–P50–P75–P90 (omezeno na 0–100).</summary>
        public static double Percentile(double[] c, double value)
        {
            double p10 = c[0], p25 = c[1], p50 = c[2], p75 = c[3], p90 = c[4];
            // Below P10 the scale runs linearly from 0 at 0 kg, and Math.Max holds negative input
            // at 0.
            if (value <= p10) return Math.Max(0, 10 * value / p10);
            if (value <= p25) return 10 + 15 * (value - p10) / (p25 - p10);
            // Example: own centiles 38/44/50/57/63 and 47 kg give 25 + 25·3/6 = 37.5, which
            // Compare rounds to 38.
            if (value <= p50) return 25 + 25 * (value - p25) / (p50 - p25);
            if (value <= p75) return 50 + 25 * (value - p50) / (p75 - p50);
            if (value <= p90) return 75 + 15 * (value - p75) / (p90 - p75);
            // Above P90 the slope of the P75–P90 step is reused with a divisor of at least 1, and
            // the result is capped at 100.
            return Math.Min(100, 90 + 10 * (value - p90) / Math.Max(1, p90 - p75));
        }

        public static GripAgeNorm Compare(bool female, double age, double valueKg)
        {
            var bands = Bands(female);
            // A band covers AgeFrom up to but not including AgeFrom + 5; ages under 20 take the
            // first band, and ages of 90 or more take the last.
            var ownBand = bands.FirstOrDefault(b => b.AgeFrom <= age && age < b.AgeFrom + 5)
                          ?? (age < 20 ? bands.First() : bands.Last());
            // Own centiles come from the exact age rather than the band midpoint, so they can
            // differ slightly from the band figures in Bands.
            var own = CentilesAt(female, Math.Clamp(age, 20, 90));

            // Nejbližší věkové pásmo podle P50; při shodě vyšší věk.
            var matched = bands.OrderBy(b => Math.Abs(b.P50Kg - valueKg)).ThenByDescending(b => b.AgeFrom).First();

            double limit = female ? WeaknessCutoffWomenKg : WeaknessCutoffMenKg;
            bool below = valueKg < limit;

            string sentence = matched.Label == ownBand.Label
                ? "Odpovídá průměru vlastní věkové kategorie " + ownBand.Label + " let"
                : "Odpovídá průměru věkové kategorie " + matched.Label + " let";

            // These overrides replace the matched-band sentence for patients aged 90 or more who
            // fall below the last band's median, and for any value above every band's median.
            if (age >= 90 && valueKg < bands.Last().P50Kg)
                sentence = "Pod průměrem věkové kategorie 85–89 let";
            else if (valueKg > bands.Max(b => b.P50Kg))
                sentence = "Nad průměrem všech věkových kategorií";

            return new GripAgeNorm
            {
                Source = Source,
                ValueKg = Math.Round(valueKg, 1),
                OwnBandLabel = ownBand.Label,
                OwnBandP50Kg = Math.Round(own[2], 1),
                OwnBandP10Kg = Math.Round(own[0], 1),
                OwnBandP90Kg = Math.Round(own[4], 1),
                PercentileInOwnBand = Math.Round(Percentile(own, valueKg)),
                MatchedBandLabel = matched.Label,
                Bands = bands,
                Sentence = sentence,
                BelowWeaknessCutoff = below
            };
        }
    }
}
