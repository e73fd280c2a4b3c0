/*
 * Turns one session's selected BIA, HRV and DYN measurements into a CombinedReportData tree that a
 * report template renders. Build fills the report identity, the practice and the subject from the
 * session and client, then calls one section builder for each measurement that is present. A
 * section builder returns null when its measurement has no usable results, and that section is
 * then left out of the report. The shared helpers R, RN and Thin turn NaN or infinite values into
 * 0, round values and cut long series down before they reach the report.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using JalneLor.Analysis;
using JalneLor.Device;
using JalneLor.Model;

namespace JalneLor.ReportsV2.Combined
{
    /// <summary>Sestaví CombinedReportData z předaných měření BIA, HRV a DYN jedné relace.</summary>
    internal static class CombinedReportBuilder
    {
        /// <summary>
        /// Sample spacing of the raw dynamometer force series, in seconds, used by Curve to build
        /// the time axis.
        /// </summary>
        const double DynFrameSec = 0.128;
        /// <summary>
        /// Point caps passed to Thin: 400 for the heart-rate curve and the Poincaré plot, 120 for
        /// spectrogram points and for each strength-cycle curve.
        /// </summary>
        const int MaxCurvePoints = 400;
        const int MaxSpectroPoints = 120;
        const int MaxForcePoints = 120;
        /// <summary>
        /// Sestaví CombinedReportData z KONKRÉTNĚ vybrané dvojice měření v relaci.
        /// </summary>
        internal static CombinedReportData Build(Session session, Client client,
                                                 BIAMeasurement bia, HRPMeasurement hrp,
                                                 DYNMeasurement dyn)
        {
            // Only the session is required. Any of client, bia, hrp and dyn may be null.
            if (session == null) throw new ArgumentNullException(nameof(session));

            // Without a client or private data, the subject is treated as male with age 0. Age 0
            // also skips the age-gated extras in the HRV and DYN sections.
            bool female = client?.PrivateData?.Pohlavi == Pohlavi.Zena;
            // With age 0, the HRV section gets no own-age expected power and the DYN section gets
            // no grip norm.
            double age = client?.PrivateData?.GetAge() ?? 0;
            string gender = female ? "F" : "M";

            // CreatedAtUtc changes on every call, but ReportId depends only on the session and
            // measurement identities.
            var data = new CombinedReportData
            {
                SchemaVersion = 1,
                ReportId = StableReportId(session, bia, hrp, dyn),
                CreatedAtUtc = DateTime.UtcNow,
                Software = typeof(CombinedReportBuilder).Assembly.GetName().Version?.ToString(3) ?? "",
                DeviceSN = bia?.DeviceSN ?? hrp?.DeviceSN ?? dyn?.DeviceSN,
                Practice = new PracticeInfo { Name = DBSettings.GetKey("PNAME"), Contact = DBSettings.GetKey("PADRESA") },
                Subject = new SubjectInfo
                {
                    Sex = gender,
                    AgeYears = Math.Round(age, 1),
                    HeightCm = session.Vyska,
                    WeightKg = session.Hmotnost,
                    WaistCm = session.Pas,
                    HipCm = session.Boky,
                    Whr = session.Pas > 0 && session.Boky > 0
                        ? Math.Round((double)session.Pas.Value / session.Boky.Value, 2)
                        : (double?)null,
                    SessionDate = session.Date
                }
            };

            // Each section is built independently, so any combination of the three measurements
            // gives a report.
            if (bia != null) data.Bia = BuildBia(bia, gender, age);
            if (hrp != null) data.Hrv = BuildHrv(hrp, female, age, HeartAgeScale());
            if (dyn != null) data.Dyn = BuildDyn(dyn, female, age);

            return data;
        }

        // ---------- identita reportu ----------

        /// <summary>regenerateReport bez reálné změny měření musí dát STEJNÉ reportId.</summary>
        static string StableReportId(Session s, BIAMeasurement b, HRPMeasurement h, DYNMeasurement dyn)
        {
            // Each part uses the fingerprint if there is one, otherwise the Id. A missing
            // measurement becomes an empty part such as "bia:", so adding or removing a
            // measurement changes the ID.
            string src = $"bodytest|{s.Fingerprint ?? s.Id.ToString()}|bia:{b?.Fingerprint ?? b?.Id.ToString()}|hrv:{h?.Fingerprint ?? h?.Id.ToString()}|dyn:{dyn?.Fingerprint ?? dyn?.Id.ToString()}";
            // SHA256 (ne GetHashCode): deterministické MEZI procesy.
            using var sha = System.Security.Cryptography.SHA256.Create();
            // Only the first 16 of the 32 hash bytes go into the GUID.
            var hash = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(src));
            var g16 = new byte[16];
            Array.Copy(hash, g16, 16);
            // Sets the version nibble and the variant bits as RFC 4122 defines them for name-based
            // GUIDs, so the string is a well-formed GUID.
            g16[7] = (byte)((g16[7] & 0x0F) | 0x50);
            g16[8] = (byte)((g16[8] & 0x3F) | 0x80);
            return new Guid(g16).ToString();
        }

        // ---------- BIA ----------

        static BiaSection BuildBia(BIAMeasurement m, string gender, double age)
        {
            // A norm bound of 0 on either side is treated as "no norm", and the function returns a
            // NormRange with both bounds null, whose IsValid is false.
            NormRange Norm(string code)
            {
                var (min, max) = NormyBIA.GetNormal(code, gender, age);
                return (min == 0 || max == 0) ? new NormRange() : new NormRange(min, max);
            }

            var r = m.GetBiaResults();
            // A measurement without computed results leaves the BIA section null.
            if (r == null) return null;

            var bia = new BiaSection
            {
                MeasuredAt = m.Time,
                WeightKg = R(r.Weight, 1),
                HeightCm = R(r.HeightCm, 0),
                Bmi = R(r.BMI, 1),
                MetabolicAgeYears = r.Age > 30f && r.MetabolicAge > 0 ? Math.Round(r.MetabolicAge) : (double?)null,
                BmrKcal = R(r.BMR, 0),
                BmrKj = R(r.BMR_KJ, 0),
                FatKg = R(r.Fat, 1), FatPct = R(r.FatPrc, 1), FatPctNorm = Norm("FAT"),
                MuscleKg = R(r.Muscle, 1), MusclePct = R(r.MusclePrc, 1), MusclePctNorm = Norm("MUSCLE"),
                FfmKg = R(r.FFM, 1), FfmPct = R(r.FFMPrc, 1), FfmPctNorm = Norm("FFM"),
                TbwL = R(r.TBW, 1), TbwPct = R(r.TBWPrc, 1), TbwPctNorm = Norm("TBW"),
                EcwL = R(r.ECW, 1), EcwPct = R(r.ECWPrc, 1),
                IcwL = R(r.ICW, 1), IcwPct = R(r.ICWPrc, 1),
                BcmKg = R(r.BCM, 1),
                DryLeanKg = R(r.BATH, 1),
                VisceralFatCm2 = R(r.VisceralFat, 0),
                VisceralFatNorm = new NormRange(10, 100),
                Segments = new BiaSegments
                {
                    TrunkMuscleKg = R(r.TrunkMuscle, 1),
                    TrunkFatKg = R(r.TrunkFat, 1),
                    LeftArmMuscleKg = RN(r.LeftArmMuscle),
                    RightArmMuscleKg = RN(r.RightArmMuscle),
                    LeftLegMuscleKg = RN(r.LeftLegMuscle),
                    RightLegMuscleKg = RN(r.RightLegMuscle),
                    LeftArmFatKg = RN(r.LeftArmFat),
                    RightArmFatKg = RN(r.RightArmFat),
                    LeftLegFatKg = RN(r.LeftLegFat),
                    RightLegFatKg = RN(r.RightLegFat)
                }
            };

            // surové hodnoty — průměr L/R
            try
            {
                // Raw values are filled only when both whole-body segments, left and right, exist.
                // Otherwise the impedance and phase-angle fields stay null.
                var data = m.GetData<BIAData>();
                if (data?.Segments != null &&
                    data.Segments.TryGetValue(JalneLor.Device.BiaSegmentName.WholeBodyL, out var left) &&
                    data.Segments.TryGetValue(JalneLor.Device.BiaSegmentName.WholeBodyR, out var right))
                {
                    // Each value is the mean of the left and right readings. For example, 500 Ω
                    // and 520 Ω give 510.
                    bia.Impedance5kHz = Math.Round((left.Get5k().Impedance + right.Get5k().Impedance) / 2.0);
                    bia.Impedance50kHz = Math.Round((left.Get50k().Impedance + right.Get50k().Impedance) / 2.0);
                    bia.Impedance500kHz = Math.Round((left.Get500k().Impedance + right.Get500k().Impedance) / 2.0);
                    // Phase angle is averaged at 50 kHz only and rounded to one decimal.
                    bia.PhaseAngle50 = Math.Round((left.Get50k().PhaseAngle + right.Get50k().PhaseAngle) / 2.0, 1);
                }
            }
            catch { /* BIA bez surových dat — KPI zůstanou prázdné */ }

            return bia;
        }

        // ---------- HRV ----------

        /// <summary>Klíč NESMÍ přijít z publikované sestavy (zpětná inženýrka kalibrace).</summary>
        static double HeartAgeScale()
        {
            // kalibrační klíč — výchozí 1.0, jinak z DBSettings HRV_AGE_SCALE
            try
            {
                // A comma decimal separator is accepted: "1,2" becomes "1.2" and then 1.2. A zero,
                // negative, unparsable or unreadable value falls back to 1.0.
                string v = DBSettings.GetKey("HRV_AGE_SCALE");
                if (!string.IsNullOrWhiteSpace(v) &&
                    double.TryParse(v.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double kf) &&
                    kf > 0)
                    return kf;
            }
            catch { }
            return 1.0;
        }

        static HrvSection BuildHrv(HRPMeasurement m, bool female, double age, double heartAgeScale)
        {
            // Only the first HRV segment is reported.
            var results = m.GetResults<HRVResults>();
            var seg = results?.Segments?.FirstOrDefault();
            // At least two beats are needed so that the duration and the Poincaré pairs make
            // sense. Otherwise the HRV section is null.
            if (seg == null || seg.HeartBeats == null || seg.HeartBeats.Count < 2) return null;

            // pozice beatů jsou v ms
            double t0 = seg.HeartBeats.First().Position / 1000.0;
            // Beat positions are in milliseconds, so t0 and end are in seconds from the start of
            // the recording.
            double end = seg.HeartBeats.Last().Position / 1000.0;

            var hrv = new HrvSection
            {
                MeasuredAt = m.Time,
                DurationSec = Math.Round(end - t0, 1),
                HrBpm = R(seg.HR, 0),
                SdnnMs = R(seg.SDNN, 1),
                RmssdMs = R(seg.RMSSD, 1),
                Nn50Pct = R(seg.NN50, 1),
                Nn20Pct = R(seg.NN20, 1),
                TotalPowerMs2 = R(seg.LF + seg.HF, 0),
                LfMs2 = R(seg.LF, 0),
                HfMs2 = R(seg.HF, 0),
                VlfMs2 = R(seg.VLF, 0),
                LfHfRatio = R(seg.Ratio_LF_HF, 2)
            };

            // Heart age is derived from the same LF + HF sum, scaled by the calibration key.
            hrv.HeartAge = HrvNorms.HeartAge(female, seg.LF + seg.HF, heartAgeScale);
            // The expected power for the subject's own age is added only for ages 20 to 80
            // inclusive, and only when a heart age was produced.
            if (hrv.HeartAge != null && age >= 20 && age <= 80)
                hrv.HeartAge.ExpectedForOwnAgeMs2 = Math.Round(HrvNorms.ExpectedPower(female, age, heartAgeScale));

            // Curve times are shifted so that the first beat is at 0 s.
            hrv.HrCurve = Thin(seg.HeartBeats.Select(b => new TimeValue(
                Math.Round(b.Position / 1000.0 - t0, 2),
                Math.Round(b.iHR, 1))).ToList(), MaxCurvePoints);

            var nn = seg.HeartBeats.Select(b => b.Length).ToList();
            // Each point pairs a beat length with the next one, so n beats give n − 1 points
            // before thinning.
            hrv.Poincare = Thin(nn.Zip(nn.Skip(1), (x, y) => new XyPoint(x, y)).ToList(), MaxCurvePoints);

            try
            {
                var (lf, hf) = BTHrvSpectral.GetSpectrogram(seg.GetHeatMap(), seg);
                if (lf != null && hf != null)
                {
                    var pts = new List<SpectroPoint>();
                    // The lf and hf arrays are read at the same index, so hf must be at least as
                    // long as lf. The time is taken from lf only and shifted by t0.
                    for (int i = 0; i < lf.Length; i++)
                        pts.Add(new SpectroPoint
                        {
                            T = Math.Round(lf[i].X - t0, 1),
                            Lf = Math.Round(lf[i].Y2, 1),
                            Hf = Math.Round(hf[i].Y2 - hf[i].Y, 1)
                        });
                    hrv.Spectrogram = Thin(pts, MaxSpectroPoints);
                }
            }
            catch { /* spektrogram je doplněk; bez něj sekce HRV stojí dál */ }

            // Any exception while building the spectrogram leaves it as the default empty list;
            // the rest of the section is still returned.
            return hrv;
        }

        // ---------- DYN ----------

        static DynSection BuildDyn(DYNMeasurement m, bool female, double age)
        {
            // A measurement without results leaves the DYN section null.
            var r = m.GetResults<DynTestResults>();
            if (r == null) return null;

            var dyn = new DynSection
            {
                MeasuredAt = m.Time,
                TestType = r.TestType == DYNType.Endurance ? "Endurance" : "Strength",
                Hand = (int)r.Hand == 0 ? "Left" : "Right",
                HandlePositionMm = r.HandlePositionMm,
                DurationSec = Math.Round(r.TotalDurationSec, 1)
            };

            double atMaxKg;
            // Only one of Endurance and Strength is filled, chosen by the test type. Every type
            // other than Endurance is treated as a strength test.
            if (r.TestType == DYNType.Endurance)
            {
                dyn.Endurance = new DynEndurance
                {
                    MvcKg = R(r.MvcForceKg, 1),
                    TargetKg = R(r.TargetForceKg, 1),
                    TargetPct = r.MvcForceKg > 0 ? Math.Round(r.TargetForceKg / r.MvcForceKg * 100) : 0,
                    TargetWindowPct = R(r.TargetWindowPct, 1),
                    EnduranceTimeSec = R(r.EnduranceTimeSec, 1),
                    TimeOnTargetPct = R(r.TimeOnTargetPct, 0),
                    ScoredTimeSec = R(r.ScoredTimeSec, 1),
                    FatigueIndex = R(r.FatigueIndex, 3),
                    WorkKgS = R(r.IntegratedWork, 1),
                    Profile = Thin(Curve(r.EnduranceProfile), 240)
                };
                atMaxKg = r.MvcForceKg;
            }
            else
            {
                // A null cycle list is treated as empty. Then there is no strongest cycle, the
                // time to peak is 0, and no cycles are listed.
                var cycles = r.Cycles ?? new List<DynStrengthCycle>();
                // The report's overall time to peak comes from the cycle with the highest peak
                // force.
                var strongest = cycles.OrderByDescending(c => c.PeakForceKg).FirstOrDefault();
                dyn.Strength = new DynStrength
                {
                    MaxKg = R(r.MaxPeakForceKg, 1),
                    MeanPeakKg = R(r.MeanPeakForceKg, 1),
                    CvPct = R(r.CoefficientOfVariation, 1),
                    TimeToPeakMs = strongest?.TimeToPeakMs ?? 0,
                    Cycles = cycles.Select(c => new DynCycle
                    {
                        Index = c.CycleIndex,
                        PeakKg = R(c.PeakForceKg, 1),
                        TimeToPeakMs = c.TimeToPeakMs,
                        MeanKg = R(c.AverageForceKg, 1),
                        Curve = Thin(Curve(c.ForceTimeCurve), MaxForcePoints)
                    }).ToList()
                };
                atMaxKg = r.MaxPeakForceKg;
            }

            // The grip norm compares MVC (endurance) or the maximum peak (strength). It is added
            // only for a positive force and age 18 or more.
            if (atMaxKg > 0 && age >= 18)
                dyn.AgeNorm = GripNorms.Compare(female, age, atMaxKg);

            return dyn;
        }

        /// <summary>Raw časová řada se síly → (čas, kg) v passthroughu na interní 128 ms snímek.</summary>
        static List<TimeValue> Curve(List<double> samples) => samples == null
            ? new List<TimeValue>()
            : samples.Select((v, i) => new TimeValue(Math.Round(i * DynFrameSec, 3), Math.Round(v, 2))).ToList();

        // ---------- pomocné ----------

        /// <summary>Zaokrouhlení; NaN/Infinity → 0.</summary>
        static double R(double v, int d) => double.IsNaN(v) || double.IsInfinity(v) ? 0 : Math.Round(v, d);
        /// <summary>
        /// Null stays null, so a missing limb value is different from 0. Unlike R, NaN is not
        /// mapped to 0.
        /// </summary>
        static double? RN(float? v) => v == null ? (double?)null : Math.Round(v.Value, 1);

        /// <summary>Equidistantní proředění řady na nejvýše <paramref name="max"/> bodů (časová osa ponechána).</summary>
        static List<T> Thin<T>(List<T> pts, int max)
        {
            // Lists already within the cap are returned as they are (the same instance), and null
            // becomes an empty list.
            if (pts == null || pts.Count <= max) return pts ?? new List<T>();
            var outP = new List<T>(max);
            // Indexes are spread evenly so that the first and last points are kept. For example,
            // 1000 points cut to 400 give step 999/399 ≈ 2.504, and i = 399 picks index 999.
            double step = (pts.Count - 1.0) / (max - 1);
            for (int i = 0; i < max; i++) outP.Add(pts[(int)Math.Round(i * step)]);
            return outP;
        }
    }
}
