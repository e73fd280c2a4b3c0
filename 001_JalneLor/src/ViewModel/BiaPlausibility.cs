/*
 * Checks a finished multi-frequency BIA measurement for signs of bad electrode contact or wrong
 * wiring. Device data becomes a Spectrum, a map from segment to frequency in Hz to impedance and
 * phase angle, via ToSpectrum or Spectrum.From. Check runs the intrinsic rules on that spectrum
 * and then, if a history is given, compares it with up to five earlier error-free measurements of
 * the same person that have the same Clips value. Every rule appends a coded Finding to one shared
 * Result, whose highest severity sets its Title, Advice and NeedsAcknowledgement. The history step
 * edits findings made by the intrinsic step, so Intrinsic must run first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using JalneLor.Device;

namespace JalneLor.Analysis
{
    /// <summary>
    /// Plausibilita měření BIA – na hotových impedančních datech.
    ///
    /// Kontroluje se:
    ///  - úplnost segmentů a rozsah impedance při 50 kHz
    ///  - tvar křivky a bioimpedanční disperze Z(5 kHz)/Z(500 kHz)
    ///  - symetrie levé–pravé (prohozené kabely se nejčastěji projeví asymetrií)
    ///  - rozsah fázového úhlu a jeho rozdíl mezi stranami
    ///  - poměr ruka/noha a anatomický poměr trup/končetina
    ///  - srovnání s vlastními předchozími měřeními daného pacienta
    /// </summary>
    public static class BiaPlausibility
    {
		public const string LeftArm = "LeftArm";
		public const string RightArm = "RightArm";
		public const string LeftLeg = "LeftLeg";
		public const string RightLeg = "RightLeg";
		public const string Trunk = "Trunk";

		private static readonly string[] Limbs =["LeftArm","RightArm","LeftLeg","RightLeg"];
        /// <summary>
        /// The order here sets the order of findings and of the names in the MISSING text, and
        /// Intrinsic stops early only when all five segments lack a 50 kHz value.
        /// </summary>
        private static readonly string[] Segments =["LeftArm","RightArm","LeftLeg","RightLeg","Trunk"];

        /// <summary>
        /// Every key in Segments needs an entry here, because finding texts index this map directly
        /// and a missing key would throw KeyNotFoundException.
        /// </summary>
        private static readonly Dictionary<string, string> Cz = new Dictionary<string, string>
        {
            [LeftArm]  = "levá ruka",
            [RightArm] = "pravá ruka",
            [LeftLeg]  = "levá noha",
            [RightLeg] = "pravá noha",
            [Trunk]    = "trup",
        };

        // fyziologická pásma Z v Ω při 50 kHz
        private const double ArmMin  = 90,  ArmMax  = 700;
        /// <summary>
        /// Any non-trunk key that does not end in "Arm" gets these leg bounds.
        /// </summary>
        private const double LegMin  = 70,  LegMax  = 550;
        private const double TrunkMin = 10, TrunkMax = 50;

        // beta disperze: Z(5 kHz) / Z(500 kHz) · norma 1,15-1,65
        private const double DispMin    = 1.08;   // téměř plochá – podezření na špatný kontakt
        /// <summary>
        /// A 5/500 kHz ratio between 1.7 and 1.85 gives only a warning; a ratio above 1.85 gives an
        /// error.
        /// </summary>
        private const double DispWarnHi = 1.7;
        private const double DispErrHi  = 1.85;   // strmá – podezření na nedokonalý kontakt, klip/elektroda prohozená s proudovou elektrodou

        // symetrie
        private const double LrWarn  = 1.15;  // větší rozdíl levá/pravá
        /// <summary>
        /// Ratios are computed as larger over smaller, so they are never below 1; for example, 400
        /// vs 330 Ω gives 1.21, which is a warning but not an error.
        /// </summary>
        private const double LrErr   = 1.3;
        /// <summary>
        /// These bounds apply to the larger-over-smaller ratio of the two sides' Disp values rather
        /// than to impedance.
        /// </summary>
        private const double LrDispWarn = 1.1;
        private const double LrDispErr  = 1.2;

        // fázový úhel 50 kHz, °
        private const double PaLimbMin  = 2,  PaLimbMax  = 13;
        private const double PaTrunkMin = 3,  PaTrunkMax = 14;
        /// <summary>
        /// An absolute difference in degrees between left and right at 50 kHz, not a ratio.
        /// </summary>
        private const double PaPairDiff = 3;

        // poměry
        private const double ArmLegMin = 0.6, ArmLegMax = 2.2;
        /// <summary>
        /// The ratio is trunk Z divided by the mean Z of all limbs that are present.
        /// </summary>
        private const double TrunkLimbMin = 0.04, TrunkLimbMax = 0.30;

        // porovnání s vlastními měřeními pacienta
        private const double HistSegWarn   = 0.25;
        private const double HistTrunkWarn = 0.30;
        /// <summary>
        /// The difference between the left and right relative changes since the last measurement,
        /// with both expressed as fractions.
        /// </summary>
        private const double HistPairDiffErr = 0.25;
        /// <summary>
        /// A relative tolerance between the current left/right ratio and the median ratio from
        /// history.
        /// </summary>
        private const double HistKnownAsymTol = 0.08;
        private const int    HistMaxCount = 5;
		
		 /// <summary>
		 /// Age is measured from the current measurement's Time; older measurements are ignored.
		 /// </summary>
		 private static readonly TimeSpan HistMaxAge = TimeSpan.FromDays(3 * 365);   // 3 roky

        /// <summary>
        /// The numeric order matters: Result takes Max over severities and compares them with
        /// &gt;=.
        /// </summary>
        public enum Severity
        {
            OK = 0,
            Info = 1,
            Warning = 2,
            Error = 3,
        }

        public sealed class Finding
        {
            public Severity Severity { get; init; }
            public string   Code     { get; init; }
            public string   Text     { get; init; }
            public override string ToString() => $"{Severity}: {Code}: {Text}";
        }

        public sealed class Result
        {
            public List<Finding> Findings { get; } = new List<Finding>();

            /// <summary>
            /// The overall severity is the worst finding, and it is OK only when the list is empty.
            /// </summary>
            public Severity Severity => Findings.Count == 0 ? Severity.OK : Findings.Max(f => f.Severity);
            public bool HasErrors   => Findings.Any(f => f.Severity == Severity.Error);
            public bool HasWarnings => Findings.Any(f => f.Severity == Severity.Warning);

            /// <summary>
            /// Only History sets this, so it stays 0 when no history was passed or none qualified.
            /// </summary>
            public int HistoryUsed { get; internal set; }

            /// <summary>Vyžaduje nadále potvrzení pracovníka před odesláním.</summary>
            public bool NeedsAcknowledgement => Severity >= Severity.Warning;

            public string Title => Severity switch
            {
                Severity.Error   => "Měření je pravděpodobně chybné",
                Severity.Warning => "Zkontrolujte zapojení před přijetím",
                Severity.Info    => "Kontrola impedancí v pořádku (s poznámkou)",
                _                => "Kontrola impedancí v pořádku",
            };

            /// <summary>
            /// Returns an empty string for OK and Info, so callers show advice only when
            /// acknowledgement is needed.
            /// </summary>
            public string Advice => Severity switch
            {
                Severity.Warning => "Pokud je zapojení správné, můžete měření přijmout. V opačném případě ho odmítněte a změřte znovu.",
                Severity.Error   => "Doporučujeme měření ODMÍTNOUT, zkontrolovat zapojení a změřit znovu.",
                _                => "",
            };

            public override string ToString()
                => Severity + (Findings.Count == 0 ? "" : ": " + string.Join(" | ", Findings.Select(f => f.Text)));

            internal void Add(Severity s, string code, string text)
                => Findings.Add(new Finding { Severity = s, Code = code, Text = text });
        }

        /// <summary>
        /// Spektrum jednoho měření z již naměřených segmentových impedancí.
        /// </summary>
        public sealed class Spectrum
        {
            public DateTime Time { get; init; }
            public bool? Clips { get; init; }
            public Dictionary<string, Dictionary<int, (double Z, double Pa)>> Segments { get; init; } = new();

            /// <summary>
            /// The lookup matches the exact frequency in Hz, and the checks use only 5000, 50000
            /// and 500000. It returns null if the segment or that frequency is absent.
            /// </summary>
            public double? Z (string seg, int f)  => Segments.TryGetValue(seg, out var d) && d.TryGetValue(f, out var v) ? v.Z  : (double?)null;
            public double? Pa(string seg, int f)  => Segments.TryGetValue(seg, out var d) && d.TryGetValue(f, out var v) ? v.Pa : (double?)null;

            /// <summary>Disperzní poměr Z(5 kHz)/Z(500 kHz); větší = větší beta disperze = tkáňovitější.</summary>
            public double? Disp(string seg)
            {
                var z5 = Z(seg, 5000);
                var z05 = Z(seg, 500000);
                // Returns null if either value is missing or Z(500 kHz) is not positive. For
                // example, 520 Ω / 400 Ω gives 1.30.
                return z5 is { } a && z05 is > 0 and var b ? a / b : null;
            }

            /// <summary>
            /// Points are grouped by segment name, and a later point with the same segment and
            /// frequency overwrites the earlier one.
            /// </summary>
            public static Spectrum From(DateTime time, bool? clips, IEnumerable<(string Segment, int F, double Z, double Pa)> points)
            {
                var s = new Spectrum { Time = time, Clips = clips };
                foreach (var p in points)
                {
                    if (!s.Segments.TryGetValue(p.Segment, out var d)) s.Segments[p.Segment] = d = new();
                    d[p.F] = (p.Z, p.Pa);
                }
                return s;
            }
        }

        /// <summary>Spektrum měření pro plausibilitu.</summary>
        internal static Spectrum ToSpectrum(this Device.BIAData d, DateTime? time = null, bool? clips = null)
        {
            // Returns null when there is no data, and Check then reports NODATA.
            if (d?.Segments == null) return null;
            // The explicit time and clips arguments take precedence over the values stored on the
            // device data.
            return Spectrum.From(time ?? d.Time, clips ?? d.Klipy,
                d.Segments.SelectMany(kv => kv.Value.Select(i =>
                    (Segment: kv.Key.ToString(), F: i.Frequency, Z: i.Impedance, Pa: i.PhaseAngle))));
        }

        /// <summary>Úplná kontrola měření, volitelně i proti předchozím měřením pacienta.</summary>
        public static Result Check(Spectrum current, IEnumerable<Spectrum> history = null)
        {
            var r = new Result();
            if (current == null)
            {
                r.Add(Severity.Error, "NODATA", "Chybí data měření.");
                return r;
            }
            Intrinsic(current, r);
            // History is skipped entirely when null is passed, leaving HistoryUsed at 0.
            if (history != null) History(current, history, r);
            return r;
        }

        /// <summary>Kontrola samotného měření bez historie.</summary>
        public static Result CheckIntrinsic(Spectrum s)
        {
            // History also calls this to discard earlier measurements that have errors of their
            // own.
            var r = new Result();
            Intrinsic(s, r);
            return r;
        }

        /// <summary>
        /// Formats with Czech culture, so decimals use a comma; the default format "0" rounds to
        /// whole numbers.
        /// </summary>
        private static string P(double v, string fmt = "0") => v.ToString(fmt, CultureInfo.GetCultureInfo("cs-CZ"));

        /// <summary>
        /// Produces a signed percentage, e.g. 0.3 becomes "+30 %" and -0.1 becomes "−10 %", with a
        /// typographic minus sign.
        /// </summary>
        private static string Pct(double rel) => (rel >= 0 ? "+" : "−") + P(Math.Abs(rel) * 100) + " %";

        private static void Intrinsic(Spectrum s, Result r)
        {
            // A segment counts as missing when its 50 kHz impedance is absent; the other
            // frequencies are not required here.
            var missing = Segments.Where(seg => s.Z(seg, 50000) == null).ToList();
            if (missing.Count > 0)
            {
                r.Add(Severity.Error, "MISSING", "Chybí impedance segmentu: " + string.Join(", ", missing.Select(m => Cz[m])) + ".");
                // With only some segments missing, the later checks still run and skip what is
                // absent.
                if (missing.Count == Segments.Length) return;
            }

            // rozsah impedance při 50 kHz
            foreach (var seg in Segments)
            {
                var z = s.Z(seg, 50000);
                if (z == null) continue;
                // The trunk is tested first; otherwise the key suffix selects arm or leg bounds.
                var (min, max) = seg == Trunk ? (TrunkMin, TrunkMax) : seg.EndsWith("Arm") ? (ArmMin, ArmMax) : (LegMin, LegMax);
                if (z > max)
                    r.Add(Severity.Error, "RANGE_HI", $"Impedance – {Cz[seg]} je {P(z.Value)} Ω, nad fyziologickou mezí ({P(max)} Ω). Typicky špatný nebo žádný kontakt elektrody.");
                else if (z < min)
                    r.Add(Severity.Error, "RANGE_LO", $"Impedance – {Cz[seg]} je {P(z.Value)} Ω, pod fyziologickou mezí ({P(min)} Ω). Typicky zkrat nebo elektroda na špatném místě.");
            }

            // tvar křivky a disperze
            foreach (var seg in Segments)
            {
                var z5 = s.Z(seg, 5000);
                var z50 = s.Z(seg, 50000);
                var z500 = s.Z(seg, 500000);
                // The shape and dispersion checks need all three frequencies, and a segment
                // lacking any of them is silently skipped.
                if (z5 == null || z50 == null || z500 == null) continue;

                // Impedance must not rise with frequency, with a 1% tolerance: z5=300 and z50=305
                // gives 300 < 301.95, so SHAPE is reported. The continue avoids also reporting
                // dispersion for a curve already judged wrong.
                if (z5 < z50 * 0.99 || z50 < z500 * 0.99)
                {
                    r.Add(Severity.Error, "SHAPE", $"Křivka – {Cz[seg]} neklesá s frekvencí ({P(z5.Value)} / {P(z50.Value)} / {P(z500.Value)} Ω). Takový tvar tkáň nedává – chyba kontaktu nebo zapojení.");
                    continue;
                }

                double disp = z5.Value / z500.Value;
                if (disp > DispErrHi)
                    r.Add(Severity.Error, "DISP_HI", $"Křivka – {Cz[seg]} klesá příliš strmě (poměr 5/500 kHz = {P(disp, "0.00")}, norma 1,15–1,65). Typicky nedokonalý kontakt nebo prohozená proudová a napěťová elektroda (klip).");
                else if (disp > DispWarnHi)
                    r.Add(Severity.Warning, "DISP_HI", $"Křivka – {Cz[seg]} klesá strměji než obvykle (poměr 5/500 kHz = {P(disp, "0.00")}, norma 1,15–1,65). Zkontrolujte kontakt elektrod.");
                else if (disp < DispMin)
                    r.Add(Severity.Error, "DISP_LO", $"Křivka – {Cz[seg]} je téměř plochá (poměr 5/500 kHz = {P(disp, "0.00")}, norma 1,15–1,65). Zkontrolujte kontakt a umístění elektrod.");
            }

            // Each pair is left key, right key and the Czech group name; the name also becomes
            // part of the finding codes.
            var pairs = new[] { (LeftArm, RightArm, "ruce"), (LeftLeg, RightLeg, "nohy") };

            // symetrie levá/pravá
            foreach (var (left, right, name) in pairs)
            {
                var zl = s.Z(left, 50000);
                var zr = s.Z(right, 50000);
                // Lifted comparisons on nullable values are false when either side is null, so a
                // missing side skips the check.
                if (zl > 0 && zr > 0)
                {
                    double ratio = Math.Max(zl.Value, zr.Value) / Math.Min(zl.Value, zr.Value);
                    // Equal values would read "pravá", but a ratio of 1 never produces a finding.
                    string higher = zl > zr ? "levá" : "pravá";
                    string text = $"Rozdíl levá/pravá – {name}: {P(zl.Value)} vs. {P(zr.Value)} Ω ({higher} o {P((ratio - 1) * 100)} % vyšší).";
                    if (ratio > LrErr)
                        r.Add(Severity.Error, "LR_" + name, text + " Tak velká asymetrie je obvykle chyba zapojení (prohozené kabely, špatný kontakt na jedné straně).");
                    else if (ratio > LrWarn)
                        r.Add(Severity.Warning, "LR_" + name, text + " Ověřte, že obě strany jsou zapojeny stejně.");
                }

                var dl = s.Disp(left);
                var dr = s.Disp(right);
                if (dl > 0 && dr > 0)
                {
                    double dispRatio = Math.Max(dl.Value, dr.Value) / Math.Min(dl.Value, dr.Value);
                    if (dispRatio > LrDispErr)
                        r.Add(Severity.Error, "LRSHAPE_" + name, $"Křivky levé a pravé strany ({name}) mají jiný tvar (poměr 5/500 kHz {P(dl.Value, "0.00")} vs. {P(dr.Value, "0.00")}). Jedna strana je zapojena jinak než druhá.");
                    else if (dispRatio > LrDispWarn)
                        r.Add(Severity.Warning, "LRSHAPE_" + name, $"Křivky levé a pravé strany ({name}) se liší tvarem (poměr 5/500 kHz {P(dl.Value, "0.00")} vs. {P(dr.Value, "0.00")}).");
                }
            }

            // fázový úhel při 50 kHz
            foreach (var seg in Segments)
            {
                var pa = s.Pa(seg, 50000);
                if (pa == null) continue;
                // The trunk has its own phase-angle band, and all four limbs share one band.
                var (min, max) = seg == Trunk ? (PaTrunkMin, PaTrunkMax) : (PaLimbMin, PaLimbMax);
                if (pa > max)
                    r.Add(Severity.Warning, "PA_HI", $"Fázový úhel – {Cz[seg]} je {P(pa.Value, "0.0")}°, nad obvyklým rozsahem ({P(min)}–{P(max)}°). Doprovodný příznak špatného kontaktu.");
                else if (pa < min)
                    r.Add(Severity.Warning, "PA_LO", $"Fázový úhel – {Cz[seg]} je {P(pa.Value, "0.0")}°, pod obvyklým rozsahem ({P(min)}–{P(max)}°).");
            }

            foreach (var (left, right, name) in pairs)
            {
                var pl = s.Pa(left, 50000);
                var pr = s.Pa(right, 50000);
                // The phase-difference check runs only when both sides have a 50 kHz phase angle.
                if (pl != null && pr != null && Math.Abs(pl.Value - pr.Value) > PaPairDiff)
                    r.Add(Severity.Warning, "PA_LR_" + name, $"Fázový úhel levá/pravá – {name}: {P(pl.Value, "0.0")}° vs. {P(pr.Value, "0.0")}°. Strany by se neměly lišit o více než {P(PaPairDiff)}°.");
            }

            // poměry ruce/nohy a trup/končetiny
            var arms = new[] { s.Z(LeftArm, 50000), s.Z(RightArm, 50000) }.Where(v => v.HasValue).Select(v => v.Value).ToList();
            // Arms and legs each average whichever sides are present, so a single side still
            // allows the ratios to be computed.
            var legs = new[] { s.Z(LeftLeg, 50000), s.Z(RightLeg, 50000) }.Where(v => v.HasValue).Select(v => v.Value).ToList();
            var trunk = s.Z(Trunk, 50000);
            if (arms.Count > 0 && legs.Count > 0)
            {
                // For example, arms 400 and 420 (mean 410) and legs 300 and 310 (mean 305) give
                // 1.34, which lies within 0.6–2.2.
                double armLeg = arms.Average() / legs.Average();
                if (armLeg < ArmLegMin || armLeg > ArmLegMax)
                    r.Add(Severity.Warning, "ARMLEG", "Poměr impedance ruce/nohy je " + P(armLeg, "0.00") + " (obvykle 0,7–1,8). Nejsou prohozené kabely rukou a nohou?");

                if (trunk != null)
                {
                    // For example, a trunk of 25 Ω over a limb mean of 357.5 Ω gives 0.07, which
                    // is within 0.04–0.30.
                    double trunkLimb = trunk.Value / arms.Concat(legs).Average();
                    if (trunkLimb < TrunkLimbMin || trunkLimb > TrunkLimbMax)
                        r.Add(Severity.Warning, "TRUNK", $"Impedance trupu ({P(trunk.Value, "0.0")} Ω) neodpovídá končetinám (poměr {P(trunkLimb, "0.00")}, obvykle 0,05–0,25).");
                }
            }
        }

        private static void History(Spectrum cur, IEnumerable<Spectrum> history, Result r)
        {
            // Keeps measurements that are non-null, strictly earlier, at most three years older
            // and have the same Clips value (null matches only null). It orders them newest first,
            // drops those with intrinsic errors, and takes at most five. Because the query is
            // lazy, CheckIntrinsic runs only until five are kept.
            var prev = history
                .Where(h => h != null && h.Time < cur.Time && cur.Time - h.Time <= HistMaxAge && h.Clips == cur.Clips)
                .OrderByDescending(h => h.Time)
                .Where(h => !CheckIntrinsic(h).HasErrors)
                .Take(HistMaxCount)
                .ToList();
            r.HistoryUsed = prev.Count;
            if (prev.Count == 0) return;

            // prev is ordered newest first, so this is the most recent usable measurement, and all
            // change percentages refer to it.
            var last = prev[0];
            string when = last.Time.ToString("d. M. yyyy", CultureInfo.GetCultureInfo("cs-CZ"));
            // Relative changes per segment, reused below for the left/right comparison; segments
            // without comparable values have no entry.
            var change = new Dictionary<string, double>();

            // změna oproti poslednímu měření
            foreach (var seg in Segments)
            {
                var now = cur.Z(seg, 50000);
                var before = last.Z(seg, 50000);
                if (now == null || before == null || before <= 0) continue;
                // For example, 400 → 520 Ω gives 0.30, which exceeds the 0.25 limb limit, so HIST_
                // is reported as a warning.
                change[seg] = (now.Value - before.Value) / before.Value;
                double limit = seg == Trunk ? HistTrunkWarn : HistSegWarn;
                if (Math.Abs(change[seg]) > limit)
                    r.Add(Severity.Warning, "HIST_" + seg, $"Impedance – {Cz[seg]} se oproti minulému měření ({when}) změnila o {Pct(change[seg])} ({P(before.Value)} → {P(now.Value)} Ω). Tělo se tak rychle nemění – ověřte zapojení.");
            }

            var pairs = new[] { (LeftArm, RightArm, "ruce"), (LeftLeg, RightLeg, "nohy") };

            // jednostranná změna
            foreach (var (left, right, name) in pairs)
            {
                // For example, left +0.30 and right +0.02 differ by 0.28 > 0.25, which is an
                // error: one side changed while the other did not.
                if (change.TryGetValue(left, out var cl) && change.TryGetValue(right, out var cr) && Math.Abs(cl - cr) > HistPairDiffErr)
                    r.Add(Severity.Error, "HIST_LR_" + name, $"Jednostranná změna – {name}: levá {Pct(cl)}, pravá {Pct(cr)} oproti {when}. Jedna strana se změnila, druhá ne – typicky chyba zapojení na jedné straně.");
            }

            // asymetrie známá z dřívějších měření
            foreach (var (left, right, name) in pairs)
            {
                // This uses the LR_ impedance-asymmetry finding that Intrinsic already added to
                // the same Result; LRSHAPE_ findings are not affected.
                var lr = r.Findings.FirstOrDefault(x => x.Code == "LR_" + name);
                if (lr == null) continue;

                var zl = cur.Z(left, 50000);
                var zr = cur.Z(right, 50000);
                // History ratios are left over right, keeping direction, unlike Intrinsic's
                // larger-over-smaller ratio; an asymmetry that swapped sides therefore does not
                // match.
                var ratios = prev
                    .Select(h => (L: h.Z(left, 50000), R: h.Z(right, 50000)))
                    .Where(x => x.L.HasValue && x.R > 0)
                    .Select(x => x.L.Value / x.R.Value)
                    .ToList();
                if (zl == null || zr == null || zr <= 0 || ratios.Count == 0) continue;

                double ratio = zl.Value / zr.Value;
                // For example, a current 440/380 = 1.158 against a median of 1.12 gives a
                // deviation of 0.034 ≤ 0.08, so the asymmetry counts as known.
                if (Math.Abs(ratio / Median(ratios) - 1) <= HistKnownAsymTol)
                {
                    // Replacing the finding with Info can lower Result.Severity and remove the
                    // need for acknowledgement if this was the worst finding.
                    r.Findings.Remove(lr);
                    r.Add(Severity.Info, "LR_KNOWN_" + name, $"Rozdíl levá/pravá – {name} ({P(zl.Value)} vs. {P(zr.Value)} Ω) odpovídá dřívějším měřením této osoby – pravděpodobně skutečná asymetrie.");
                }
            }
        }

        /// <summary>
        /// The caller guarantees a non-empty list. An even count averages the two middle values,
        /// e.g. 1.1, 1.2, 1.3, 1.4 gives 1.25.
        /// </summary>
        private static double Median(List<double> v)
        {
            var sorted = v.OrderBy(x => x).ToList();
            return sorted.Count % 2 == 1
                ? sorted[sorted.Count / 2]
                : (sorted[sorted.Count / 2 - 1] + sorted[sorted.Count / 2]) / 2;
        }
    }
}
