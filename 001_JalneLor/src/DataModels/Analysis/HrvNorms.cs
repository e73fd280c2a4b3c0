using System;
using System.Linq;
using JalneLor.ReportsV2.Combined;

namespace JalneLor.Analysis
{
    /// <summary>
    /// Věkové normy LF+HF [ms²] pro odhad „srdečního věku“.
    /// Sklon je z log-lineární regrese LF+HF po dekádách (Voss 2015) zvlášť
    /// pro muže a ženy:
    ///   LF+HF(věk) = exp(A − B·věk + LevelShift)
    /// Úroveň je posunuta tak, aby geometrický průměr křivek mužů a žen ve
    /// 40 letech byl 1176 ms² (Nunan 2010).
    /// </summary>
    public static class HrvNorms
    {
        public const string Source = "Voss 2015 (sklon) · Nunan 2010 (úroveň)";
        public const int MinAge = 20;
        public const int MaxAge = 80;

        /// <summary>Referenční úroveň LF+HF [ms²] v referenčním věku.</summary>
        public const double ReferenceLevelMs2 = 1176d;
        public const double ReferenceAge = 40d;

        /// <summary>
        /// Decade midpoints. Ages, MenLfHf and WomenLfHf must stay the same length and aligned by
        /// index.
        /// </summary>
        private static readonly double[] Ages = { 29.5, 39.5, 49.5, 59.5, 69.5 };
        private static readonly double[] MenLfHf   = { 375, 280, 154, 109,  92 };   // ms^2
        private static readonly double[] WomenLfHf = { 345, 282, 169,  92,  74 };   // ms^2

        /// <summary>Koeficienty regrese log(LF+HF) = A − B·věk.</summary>
        private static readonly double MenA, MenB;       // log(LF+HF) = MenA - MenB * age
        private static readonly double WomenA, WomenB;
        /// <summary>
        /// Posun úrovně tak, aby průměr log-hodnot obou křivek v 40 letech
        /// odpovídal ln(1176 ms²).
        /// </summary>
        private static readonly double LevelShift;

        /// <summary>
        /// Both fits must run before LevelShift, which reads their coefficients.
        /// </summary>
        static HrvNorms()
        {
            Fit(MenLfHf,   out MenA,   out MenB);
            Fit(WomenLfHf, out WomenA, out WomenB);

            // Střed obou křivek v 40 letech (log-lin):
            //   log(LFHF_refM(40)) = MenA - MenB*40
            //   log(LFHF_refŽ(40)) = WomenA - WomenB*40
            //   očekávaný střed = ln(1176)
            // posun = ln(1176) - (MenA - MenB*40 + WomenA - WomenB*40)/2
            double refLog = 0.5 * (MenA - MenB * ReferenceAge + (WomenA - WomenB * ReferenceAge));
            // One shift is used for both sexes, so each curve keeps its fitted gap while their log
            // mean at 40 equals ln 1176.
            LevelShift = Math.Log(ReferenceLevelMs2) - refLog;
        }

        private static void Fit(double[] values, out double a, out double b)
        {
            // log(y) = a - b * age  →  lineární regrese nejmenších čtverců přes všechny body.
            int n = Ages.Length;
            double sumX = 0, sumY = 0, sumXX = 0, sumXY = 0;
            for (int i = 0; i < n; i++)
            {
                double age = Ages[i];
                double yl = Math.Log(values[i]);
                sumX  += age;
                sumY  += yl;
                sumXX += age * age;
                sumXY += age * yl;
            }
            // The denominator is nonzero as long as Ages holds at least two distinct values.
            double slope  = (n * sumXY - sumX * sumY) / (n * sumXX - sumX * sumX);
            double intercept = (sumY - slope * sumX) / n;
            a = intercept;   // log(LFHF) = intercept - slope*age
            // Negating makes B positive when power falls with age. HeartAgeRaw divides by B.
            b = -slope;
        }

        /// <summary>Očekávaný LF+HF v ms² pro dané pohlaví a věk.</summary>
        public static double ExpectedPower(bool female, double age, double scale = 1)
        {
            double A = female ? WomenA : MenA;
            double B = female ? WomenB : MenB;
            return Math.Exp(A - B * age + LevelShift) * scale;
        }

        /// <summary>
        /// Věk odpovídající hodnotě LF+HF, bez omezení na [20,80].
        /// exp(A − B·age + LevelShift) = x  ⇒  age = (A + LevelShift − ln(x)) / B.
        /// Použito pro „srdeční věk" v grafu a textu.
        /// </summary>
        public static double HeartAgeRaw(bool female, double lfPlusHfMs2, double scale = 1)
        {
            double A = female ? WomenA : MenA;
            double B = female ? WomenB : MenB;
            // Dividing by scale inverts the multiplication in ExpectedPower. Scale is floored at
            // 1e-9, so zero or negative scale cannot divide by zero.
            double log = Math.Log(lfPlusHfMs2 / Math.Max(scale, 1e-9)) - LevelShift;
            return (A - log) / B;
        }

        /// <summary>
        /// „Srdeční věk" pro graf a text normy. Věk se omezí na
        /// [MinAge, MaxAge]; Clamped označí překročení dolní (−1) či horní (+1)
        /// meze. Pro neplatnou hodnotu vrací null.
        /// </summary>
        public static HrvAgeNorm HeartAge(bool female, double lfPlusHfMs2, double scale = 1)
        {
            // !(x > 0) rejects zero, negatives and NaN. Infinity is rejected separately.
            if (!(lfPlusHfMs2 > 0) || double.IsNaN(lfPlusHfMs2) || double.IsInfinity(lfPlusHfMs2))
                return null;
            double raw = HeartAgeRaw(female, lfPlusHfMs2, scale);
            // Math.Round defaults to round-half-to-even, so 30.5 becomes 30.
            int age = (int)Math.Round(Math.Clamp(raw, MinAge, MaxAge));
            // Clamped is taken from the raw age, not the rounded one. Raw 19.7 gives AgeYears 20
            // but Clamped −1 and label "< 20".
            int clamped = raw < MinAge ? -1 : raw > MaxAge ? 1 : 0;
            string label = clamped < 0 ? $"< {MinAge}" : clamped > 0 ? $"{MaxAge}+" : age.ToString();
            string sentence = clamped < 0
                ? $"Celkový spektrální výkon odpovídá věku pod {MinAge} let."
                : clamped > 0

                    ? $"Celkový spektrální výkon odpovídá věku nad {MaxAge} let."
                    : $"Celkový spektrální výkon odpovídá věku {age} let.";
            return new HrvAgeNorm
            {
                Source = Source,
                AgeYears = age,
                Clamped = clamped,
                Label = label,
                Sentence = sentence,
                ExpectedForOwnAgeMs2 = null,
                ScaleApplied = scale
            };
        }
    }
}
