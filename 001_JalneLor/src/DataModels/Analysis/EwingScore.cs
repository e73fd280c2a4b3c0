using System;
using System.Collections.Generic;
using System.Linq;
using JalneLor.Analysis.Ecg;

namespace JalneLor.Analysis
{
    /// <summary>
    /// EWING skóre – kardiovaskulární autonomní testy (ČTRVS):
    ///   EW1 – hluboké dýchání: I-E [ms] a I/E ratio = nejdelší R-R v inspiriu / nejkratší R-R v expiriu
    ///   EW2 – Valsalvův poměr (VR)  = nejdelší R-R / nejkratší R-R
    ///   EW3 – Poměr 30/15           = R-R v 30. / v 15. s po vstupu z leže do stoje
    /// 1 bod za každou hodnotu pod normou věkové kohorty; ≥ 2 body = KAN.
    /// </summary>
    public class EwingScore
    {
        /// <summary>Absolutní rozdíl nejdelší a nejkratší R-R intervalu za inspirium / expirium v EW1 [ms].</summary>
        public decimal IE { get; private set; }
        /// <summary>Ratio nejdelší/nejkratší R‑R (inspiration/expiration) z EW1.</summary>
        public decimal IERatio { get; private set; }
        /// <summary>Poměr maximálního/minimálního R‑R během Valsalvova manévru (EW2).</summary>
        public decimal ValsalvaRatio { get; private set; }
        /// <summary>Poměr 30:15 během ortostatického testu (EW3).</summary>
        public decimal OrthoRatio { get; private set; }

        /// <summary>Norma pro věkovou kohortu [I-E, I/E, VR, 30/15]</summary>
        public decimal[] Norm { get; private set; }
        /// <summary>Počet výsledků pod normou (0–4). ≥ 2 = KAN</summary>
        public int Points { get; private set; }

        /// <summary>Nejhorší kvalita signálu ze segmentů EWING testu; null, pokud
        /// nebyla hodnocena. <see cref="Points"/> zůstávají pro původní UI,
        /// ale klinický výstup se zakáže (<see cref="Gated"/>).</summary>
        public EcgVerdict? Signal { get; private set; }

        /// <summary>Termín dle počtu bodů (BEZ KAN / Hraniční KAN / Manifestní KAN).</summary>
        public string PointsGrade { get; private set; }
        /// <summary>Klinická hodnota pro report: point grade, NELZE HODNOTIT,
        /// NÁLEZ OVLIVNĚN ARYTMIÍ nebo NÁLEZ ZATÍŽEN ARTEFAKTY.</summary>
        public string Grade { get; private set; }
        /// <summary>Body EWINGa v textu přehledu; po degradaci včetně původní hodnoty v závorce.</summary>
        public string PointsText { get; private set; }
        /// <summary>Věta pro klinický report.</summary>
        public string Explanation { get; private set; }

        /// <summary>
        /// Gate klinických výstupů: jakmile je nějaký segment výsledku artefakty
        /// postižen, skóre ve výstupu pro lékaře nezobrazíme.
        /// </summary>
        public bool Gated => Signal == EcgVerdict.Degraded || Signal == EcgVerdict.Unusable;

        /// <summary>
        /// Age brackets are under 30, 30–39, 40–49, 50–59, and 60 or over. Values follow the Norm
        /// order [I-E, I/E, VR, 30/15]. Each call returns a new array, so a caller may keep or
        /// change it.
        /// </summary>
        public static decimal[] NormFor(double age)
        {
            if (age < 30) return new decimal[] { 20.0m, 1.36m, 1.30m, 1.28m };
            if (age < 40) return new decimal[] { 15.0m, 1.23m, 1.24m, 1.20m };
            if (age < 50) return new decimal[] { 15.0m, 1.14m, 1.20m, 1.20m };
            if (age < 60) return new decimal[] { 12.0m, 1.10m, 1.15m, 1.13m };

            return new decimal[] { 12.0m, 1.06m, 1.09m, 1.13m };
        }

        private static string PhaseName(string label) => label switch
        {
            "EW1" => "hluboké dýchání",
            "EW2" => "Valsalvův manévr",
            "EW3" => "ortostatický test",
            _ => label
        };

        /// <summary>
        /// Returns 0 for a missing segment, a missing key, NaN or infinity. Evaluate treats 0 as
        /// "not measured", so such a value never earns a point.
        /// </summary>
        private static decimal Value(HrvSegment s, string key, int digits)
        {
            if (s?.OtherResults == null || !s.OtherResults.TryGetValue(key, out float v)
                || float.IsNaN(v) || float.IsInfinity(v))
                return 0m;
            return Math.Round((decimal)v, digits);
        }

        public static EwingScore Evaluate(IEnumerable<HrvSegment> segments, double age)
        {
            // A null sequence or null items are dropped. With no usable segments, all four values
            // stay 0.
            var all = (segments ?? Enumerable.Empty<HrvSegment>()).Where(s => s != null).ToList();
            var res = new EwingScore();
            // If a label occurs more than once, the last segment with that label wins.
            foreach (var s in all)
                switch (s.Label)
                {
                    case "EW1":
                        res.IE = Value(s, "I-E", 1);          // ms
                        res.IERatio = Value(s, "I/E", 2);
                        break;
                    case "EW2":
                        res.ValsalvaRatio = Value(s, "VR", 2);
                        break;
                    case "EW3":
                        res.OrthoRatio = Value(s, "RRmax/RRmin", 2);
                        break;
                }

            // With unknown age this returns before scoring and before the signal gate. Norm,
            // Signal, Grade, PointsText and Explanation stay null and Points stays 0.
            if (age <= 0) return res; // věk neznámý → jen naměřené hodnoty, bez hodnocení

            var norm = res.Norm = NormFor(age);
            int points = 0;
            // Only a value strictly below the norm scores. Example: at age 45, I/E 1.13 < 1.14
            // gives a point, while 1.14 gives none.
            if (res.IE != 0m && res.IE < norm[0]) points++;
            if (res.IERatio != 0m && res.IERatio < norm[1]) points++;
            if (res.ValsalvaRatio != 0m && res.ValsalvaRatio < norm[2]) points++;
            if (res.OrthoRatio != 0m && res.OrthoRatio < norm[3]) points++;
            res.Points = points;

            // Stupeň závažnosti (ČTRVS): body → termín
            string explanation;
            // This text reaches Explanation only in the ungated branch. The gated branches build
            // their own sentences from points and PointsGrade.
            if (points == 0)
            {
                res.PointsGrade = "BEZ KAN";
                explanation = "V rámci testu jste dosáhli 0 bodů - nejde o KAN (kardiální autonomní neuropatii).";
            }
            else if (points == 1)
            {
                res.PointsGrade = "Hraniční KAN";
                explanation = "V rámci testu jste dosáhli 1 bodu - odpovídá Hraniční KAN.";
            }
            else
            {
                res.PointsGrade = "Manifestní KAN";
                explanation = "Máte-li nejméně 2 body, (max. 2-3) proveďte test Reakce systolického krevního tlaku na ortostázu (odhalení poruchy sympatiku). Máte-li tento test pozitivní jde o III. stupeň KAN (ZÁVAŽNÝ). Jde o postižení parasympatiku i sympatiku.";
            }

            // Kvalita signálu (validita): body zůstávají původní logikou, ale
            // pokud je nějaký segment EWING fáze postižen, klinický výstup se
            // zakáže / označí.
            var ewing = all.Where(s => s.Quality != null && s.Label != null
                                     && s.Label.StartsWith("EW")).ToList();
            // Max returns the highest enum value, which is taken as the worst verdict, so
            // EcgVerdict must run from best to worst. With no rated EW segment, Signal stays null
            // and nothing is gated.
            if (ewing.Count > 0)
                res.Signal = ewing.Max(s => s.Quality.Verdict);

            if (res.Signal == EcgVerdict.Unusable)
            {
                var phases = ewing.Where(s => s.Quality.Verdict == EcgVerdict.Unusable)
                                  .Select(s => PhaseName(s.Label));
                res.Grade = "NELZE HODNOTIT";
                res.PointsText = "–";
                res.Explanation = $"Záznam je pro artefakty nehodnotitelný ({string.Join(", ", phases)}). " +
                                  "Test opakujte, nebo záznam upravte ručně v editoru EKG. Validitu výsledku potvrzuje hodnotitel.";
            }
            else if (res.Signal == EcgVerdict.Degraded)
            {
                // Degradace způsobená jen rytmem (arytmie) se hlásí zvlášť.
                bool rhythmOnly = ewing.Where(s => s.Quality.Verdict == EcgVerdict.Degraded)
                                       .All(s => s.Quality.RhythmOnly);
                // All Degraded segments must be rhythm-only. A single artefact segment switches to
                // the artefact grade.
                if (rhythmOnly)
                {
                    res.Grade = "NÁLEZ OVLIVNĚN ARYTMIÍ";
                    res.PointsText = $"({points})";
                    res.Explanation = $"V záznamu je nepravidelný rytmus / extrasystoly, výsledek je pouze orientační: " +
                                      $"{points} b. – {res.PointsGrade}. Opakování testu nález nezmění; intervaly lze upravit " +
                                      "ručně v editoru EKG. Validitu výsledku potvrzuje hodnotitel.";
                    return res;
                }

                res.Grade = "NÁLEZ ZATÍŽEN ARTEFAKTY";
                res.PointsText = $"({points})";
                res.Explanation = $"Záznam obsahuje artefakty, výsledek je pouze orientační: {points} b. – {res.PointsGrade}. " +
                                  "Test opakujte, nebo záznam upravte ručně v editoru EKG. Validitu výsledku potvrzuje hodnotitel.";
            }
            else
            {
                res.Grade = res.PointsGrade;
                // The clinical text shows at most 2, although Points can reach 4. The degraded
                // grades show the raw count in parentheses.
                res.PointsText = Math.Min(points, 2).ToString();
                res.Explanation = explanation;
            }
            return res;
        }
    }
}
