/*
 * Grades each measured impedance and phase point of a device-test run against the fixture's
 * expected values and limits, then rolls a session's runs into per-key statistics, a verdict and
 * Czech summary lines. Evaluate builds one DeviceTestRun from raw points. Finish reads only runs
 * marked Ok and rebuilds Stats and Summary from scratch on each call. The other methods format
 * user-facing text in the cs-CZ culture, so decimals print with a comma.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace JalneLor.Analysis.DeviceTest
{
    /// <summary>
    /// Evaluates measured points against the fixture and aggregates the runs into
    /// a session-level verdict.
    /// </summary>
    public static class DeviceTestEvaluator
    {
        public static readonly CultureInfo Cz = CultureInfo.GetCultureInfo("cs-CZ");

        /// <summary>"5 Hz" / "50 kHz".</summary>
        public static string FreqLabel(int f) => f < 1000 ? f + " Hz" : (f / 1000) + " kHz";

        /// <summary>
        /// Points whose (segment, frequency) the fixture has no entry for are dropped. Duplicates
        /// of a covered key each become a separate point and finding. A run with no covered points
        /// returns early as failed, with no findings.
        /// </summary>
        public static DeviceTestRun Evaluate(DeviceTestFixture fx, int index, DateTime time,
            double durationSec, IEnumerable<(string Segment, int Frequency, double Z, double Pa)> points)
        {
            var run = new DeviceTestRun { Index = index, Time = time, DurationSec = durationSec };
            var seen = new HashSet<(string, int)>();

            foreach (var p in points)
            {
                var e = fx.Get(p.Segment, p.Frequency);
                if (e == null) continue;                      // frequency not covered by this fixture
                seen.Add((p.Segment, p.Frequency));
                var (warnOhm, errOhm) = fx.ZLimits(p.Segment, p.Frequency);

                // Comparisons are strict on the absolute deviation: with expected 500 Ω, warning 5
                // Ω and error 10 Ω, 507 Ω (7 off) is a Warning, and exactly 510 Ω is still only a
                // Warning.
                var dev = Math.Abs(p.Z - e.Z);
                var pt = new DeviceTestPoint
                {
                    Segment = p.Segment, Frequency = p.Frequency,
                    Z = p.Z, Pa = p.Pa, ExpectedZ = e.Z, ExpectedPa = e.Pa,
                    ZSeverity = dev > errOhm ? DeviceTestSeverity.Error :
                                dev > warnOhm ? DeviceTestSeverity.Warning : DeviceTestSeverity.OK,
                };
                // Otherwise PaSeverity is not assigned here, so Describe reports no phase angle
                // for this point.
                if (p.Frequency == 50000 && e.Z >= fx.PaMinZ)              // phase angle only at 50 kHz and sufficient impedance
                {
                    var dp = Math.Abs(p.Pa - e.Pa);
                    pt.PaSeverity = dp > fx.PaErrDeg ? DeviceTestSeverity.Error :
                                    dp > fx.PaWarnDeg ? DeviceTestSeverity.Warning : DeviceTestSeverity.OK;
                }
                run.Points.Add(pt);
            }

            // Every segment × frequency pair the fixture covers that no point supplied.
            var missing = DeviceTestFixture.Segments
                .SelectMany(s => DeviceTestFixture.Frequencies.Select(f => (s, f)))
                .Where(k => !seen.Contains(k) && fx.Get(k.s, k.f) != null)
                .ToList();

            if (run.Points.Count == 0)
            {
                run.Ok = false;
                run.Error = "Zařízení nedodalo žádná data.";
                run.Severity = DeviceTestSeverity.Error;
                return run;
            }

            foreach (var (s, f) in missing)
                run.Findings.Add(Cap(DeviceTestFixture.Cz[s]) + " " + FreqLabel(f) + ": hodnota chybí.");

            // Findings list missing values first, then graded points from worst down; ties go to
            // the larger absolute ohm deviation.
            foreach (var pt in run.Points.Where(p => p.Severity > DeviceTestSeverity.OK)
                                         .OrderByDescending(p => p.Severity)
                                         .ThenByDescending(p => Math.Abs(p.DevOhm)))
                run.Findings.Add(Describe(pt));

            // A single missing key makes the whole run an Error, even if every reported point is
            // OK.
            run.Severity = missing.Count > 0 ? DeviceTestSeverity.Error
                : run.Points.Count == 0 ? DeviceTestSeverity.Error
                : run.Points.Max(p => p.Severity);
            return run;
        }

        /// <summary>
        /// Joins the impedance part (if ZSeverity is above OK) and the phase part (if PaSeverity is
        /// above OK) after the segment name and frequency. FreqLabel uses integer division, so
        /// 50000 gives "50 kHz".
        /// </summary>
        public static string Describe(DeviceTestPoint pt)
        {
            var place = Cap(DeviceTestFixture.Cz[pt.Segment]);
            var parts = new List<string>();
            if (pt.ZSeverity > DeviceTestSeverity.OK)
            {
                // Falls back to ohms when DevPct is NaN.
                var dev = double.IsNaN(pt.DevPct)
                    ? Signed(pt.DevOhm) + " Ω"
                    : Signed(pt.DevPct) + " %";
                parts.Add($"{pt.Z.ToString("0.0", Cz)} Ω ({dev}, očekáváno {pt.ExpectedZ.ToString("0.0", Cz)} Ω)");
            }
            if (pt.PaSeverity > DeviceTestSeverity.OK)
                parts.Add($"fázový úhel {pt.Pa.ToString("0.0", Cz)}° (očekáváno {pt.ExpectedPa.ToString("0.0", Cz)}°)");
            return $"{place} {FreqLabel(pt.Frequency)}: {string.Join(", ", parts)}";
        }

        /// <summary>
        /// Prints one decimal with an explicit plus on positive values: 2.46 gives "+2,5" and -3.04
        /// gives "-3,0". Anything that rounds to zero, such as -0.04, prints unsigned as "0,0".
        /// </summary>
        public static string Signed(double v)
        {
            var r = Math.Round(v, 1) + 0.0;                    // turns -0 into 0
            if (r == 0) return "0,0";
            return (r > 0 ? "+" : "") + r.ToString("0.0", Cz);
        }

        /// <summary>
        /// Null or empty input comes back unchanged.
        /// </summary>
        public static string Cap(string s) =>
            string.IsNullOrEmpty(s) ? s : char.ToUpper(s[0], Cz) + s.Substring(1);

        /// <summary>
        /// Aggregates runs into per-(segment,frequency) stats and the session verdict.
        /// </summary>
        public static void Finish(DeviceTestSession s, DeviceTestFixture fx, bool setEnd = true)
        {
            // With setEnd false, an existing End time is left as it is, so Finish can be rerun to
            // refresh results.
            if (setEnd) s.End = DateTime.Now;
            s.Stats.Clear();
            var ok = s.Runs.Where(r => r.Ok).ToList();

            foreach (var seg in DeviceTestFixture.Segments)
            foreach (var f in DeviceTestFixture.Frequencies)
            {
                var e = fx.Get(seg, f);
                if (e == null) continue;
                // N counts the successful runs that have a point for this key. A covered pair with
                // no points still gets a Stat with N = 0.
                var pts = ok.Select(r => r.Point(seg, f)).Where(p => p != null).ToList();
                var st = new DeviceTestStat { Segment = seg, Frequency = f, N = pts.Count,
                    ExpectedZ = e.Z, ExpectedPa = e.Pa };
                if (pts.Count > 0)
                {
                    st.MeanZ = pts.Average(p => p!.Z);
                    // Sample standard deviation (n − 1 divisor). For 500 and 502 Ω the mean is
                    // 501, the squared deviations sum to 2, dividing by 1 gives 2, so SdZ is about
                    // 1,41. One point gives 0.
                    st.SdZ = pts.Count > 1 ? Math.Sqrt(pts.Sum(p => (p!.Z - st.MeanZ) * (p!.Z - st.MeanZ)) / (pts.Count - 1)) : 0;
                    st.MinZ = pts.Min(p => p!.Z); st.MaxZ = pts.Max(p => p!.Z);
                    st.MeanPa = pts.Average(p => p!.Pa);
                    st.MinPa = pts.Min(p => p!.Pa); st.MaxPa = pts.Max(p => p!.Pa);
                    st.MaxAbsDevOhm = pts.Max(p => Math.Abs(p!.DevOhm));
                    st.Severity = pts.Max(p => p!.Severity);
                    var (warn, _) = fx.ZLimits(seg, f);
                    // A key is unstable only in Single mode with at least two points, when SpreadZ
                    // exceeds the warning limit times SpreadWarnFactor.
                    st.Unstable = s.Mode == DeviceTestMode.Single && pts.Count > 1 && st.SpreadZ > warn * fx.SpreadWarnFactor;
                }
                s.Stats.Add(st);
            }

            // Verdict: worst severity across the successful runs.
            var verdict = DeviceTestSeverity.OK;
            if (ok.Count == 0) verdict = DeviceTestSeverity.Error;
            else verdict = ok.Max(r => r.Severity);
            // These two rules can raise the verdict to Warning but never lower an Error.
            if (s.RunsFailed > 0 && verdict < DeviceTestSeverity.Warning) verdict = DeviceTestSeverity.Warning;
            if (s.Mode == DeviceTestMode.Single && s.Stats.Any(st => st.Unstable) && verdict < DeviceTestSeverity.Warning)
                verdict = DeviceTestSeverity.Warning;

            s.Verdict = verdict;
            s.VerdictText = verdict switch
            {
                DeviceTestSeverity.OK => "Zařízení a kabely jsou v pořádku",
                DeviceTestSeverity.Warning => "Drobné odchylky — zkontrolujte kabely a klipy",
                _ => "Zjištěny chyby — zařízení nebo kabely vyžadují kontrolu",
            };

            s.Summary.Clear();
            s.Summary.Add($"Dokončeno {ok.Count} z {s.Runs.Count} měření" +
                          (s.RunsFailed > 0 ? $", {s.RunsFailed} selhalo (zařízení neodpovědělo nebo dodalo neúplná data)." : "."));
            if (ok.Count > 0)
            {
                var bad = ok.Count(r => r.Severity > DeviceTestSeverity.OK);
                s.Summary.Add(bad == 0
                    ? "Všechny hodnoty byly v toleranci."
                    : $"{bad} z {ok.Count} měření mimo toleranci ({ok.Count(r => r.Severity == DeviceTestSeverity.Error)} s chybou, {ok.Count(r => r.Severity == DeviceTestSeverity.Warning)} s varováním).");
                // Ranks deviation relative to the warning limit, not raw ohms: 6 Ω against a 5 Ω
                // limit (1,2) beats 8 Ω against 10 Ω (0,8). The 1e-9 floor guards against a zero
                // limit.
                var worst = s.Stats.Where(st => st.N > 0).OrderByDescending(st => st.MaxAbsDevOhm / Math.Max(1e-9, fx.ZLimits(st.Segment, st.Frequency).Item1)).First();
                var devTxt = double.IsNaN(worst.MaxAbsDevPct)
                    ? worst.MaxAbsDevOhm.ToString("0.0", Cz) + " Ω"
                    : worst.MaxAbsDevPct.ToString("0.0", Cz) + " % (" + worst.MaxAbsDevOhm.ToString("0.0", Cz) + " Ω)";
                s.Summary.Add($"Největší odchylka: {DeviceTestFixture.Cz[worst.Segment]} {FreqLabel(worst.Frequency)} {devTxt}.");
                if (s.Mode == DeviceTestMode.Single)
                {
                    var uns = s.Stats.Where(st => st.Unstable).ToList();
                    s.Summary.Add(uns.Count == 0
                        ? "Opakovatelnost: rozptyl mezi měřeními max. " + s.Stats.Where(st => st.N > 0).Max(st => st.SpreadZ).ToString("0.0", Cz) + " Ω."
                        : "Nestabilní hodnoty mezi měřeními: " + string.Join(", ", uns.Select(u => $"{DeviceTestFixture.Cz[u.Segment]} {FreqLabel(u.Frequency)} ({u.SpreadZ.ToString("0.0", Cz)} Ω)")) + ".");
                }
                else
                {
                    // In the other mode, this lists each segment that was out of tolerance in any
                    // successful run, once.
                    var movers = ok.SelectMany(r => r.Points.Where(p => p.Severity > DeviceTestSeverity.OK).Select(p => p.Segment)).Distinct().ToList();
                    s.Summary.Add(movers.Count > 0 ? "Odchylky při pohybu kabelů: " + string.Join(", ", movers.Select(x => DeviceTestFixture.Cz[x])) + "."
                        : "Pohyb kabelů a klipů nevyvolal žádnou odchylku.");
                }
            }
            if (s.ReferenceProvisional)
                s.Summary.Add("Referenční hodnoty tohoto přípravku zatím nebyly ověřeny na referenčním zařízení — výsledek berte orientačně.");
        }
    }
}
