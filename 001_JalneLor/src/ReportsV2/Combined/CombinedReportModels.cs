/*
 * Holds the combined report as plain data classes that are serialized to JSON with
 * System.Text.Json, and from which a report template reads. CombinedReportBuilder fills these
 * classes. The BIA, HRV and DYN sections stay null when not measured, and the Has* flags and
 * NormRange.IsValid are marked JsonIgnore so they never appear in the JSON. Lists start empty
 * rather than null, so a consumer can enumerate them without null checks.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace JalneLor.ReportsV2.Combined
{
    /// <summary>
    /// Data kombinovaného Body Test reportu.
    ///
    /// Všechny části jsou nepovinné (nullable) — report se rozsekne na sekce BIA / Kardio / Funkční test
    /// a jakákoli kombinace BIA+HRV+DYN dá platný report.
    /// </summary>
    public class CombinedReportData
    {
        /// <summary>
        /// Defaults to 1, and the builder also sets 1 explicitly.
        /// </summary>
        public int SchemaVersion { get; set; } = 1;

        /// <summary>GUID deterministicky odvozený z identit relace a měření.</summary>
        public string ReportId { get; set; }

        /// <summary>
        /// Set to the build time, so two builds of the same measurements differ here but share
        /// ReportId.
        /// </summary>
        public DateTime CreatedAtUtc { get; set; }
        public string Software { get; set; }
        /// <summary>
        /// Taken from the first present measurement in the order BIA, HRV, DYN, and null if none is
        /// present.
        /// </summary>
        public string DeviceSN { get; set; }

        public PracticeInfo Practice { get; set; } = new PracticeInfo();
        public SubjectInfo Subject { get; set; } = new SubjectInfo();

        /// <summary>null = sekce BIA neměřena (report vzniká i z libovolné kombinace BIA/HRV/DYN).</summary>
        public BiaSection Bia { get; set; }
        /// <summary>
        /// Null when the HRV measurement is missing or has fewer than two beats in its first
        /// segment.
        /// </summary>
        public HrvSection Hrv { get; set; }
        /// <summary>
        /// Null when the DYN measurement is missing or has no results.
        /// </summary>
        public DynSection Dyn { get; set; }

        /// <summary>
        /// Computed from the sections for use by code and templates, and not written to JSON.
        /// </summary>
        [JsonIgnore] public bool HasBia => Bia != null;
        [JsonIgnore] public bool HasHrv => Hrv != null;
        [JsonIgnore] public bool HasDyn => Dyn != null;
    }

    public class PracticeInfo
    {
        public string Name { get; set; }    // DBSettings PNAME
        public string Contact { get; set; } // DBSettings PADRESA
    }

    public class SubjectInfo
    {
        /// <summary>
        /// The builder writes "M" whenever the client is not known to be female, including when no
        /// client is given.
        /// </summary>
        public string Sex { get; set; }      // "M"/"F"
        /// <summary>
        /// Rounded to one decimal, and 0 when the client's age is unknown.
        /// </summary>
        public double AgeYears { get; set; }
        public double? HeightCm { get; set; }
        public double? WeightKg { get; set; }
        public double? WaistCm { get; set; }
        public double? HipCm { get; set; }
        /// <summary>
        /// Null unless both waist and hip are positive, and rounded to two decimals.
        /// </summary>
        public double? Whr { get; set; }     // pas ÷ boky
        public DateTime SessionDate { get; set; }
    }

    /// <summary>Normové pásmo pro glyf BIA tabulky. Grafika zůstává v šabloně, čísla přicházejí z odesílatele.</summary>
    public class NormRange
    {
        /// <summary>
        /// Both bounds are null when no usable norm was found for the subject's sex and age.
        /// </summary>
        public double? Min { get; set; }
        public double? Max { get; set; }
        public NormRange() { }
        public NormRange(double? min, double? max) { Min = min; Max = max; }
        /// <summary>
        /// True only when both bounds are present and they are not both zero, so the empty range
        /// that the builder emits reads as invalid.
        /// </summary>
        [JsonIgnore] public bool IsValid => Min != null && Max != null && (Min != 0 || Max != 0);
    }

    public class BiaSection
    {
        public DateTime MeasuredAt { get; set; }
        public double WeightKg { get; set; }
        public double HeightCm { get; set; }
        /// <summary>
        /// The BIA numbers that are not nullable use 0 where the source value was NaN or infinite.
        /// </summary>
        public double Bmi { get; set; }
        /// <summary>null = u osoby do 30 let nemá smysl.</summary>
        public double? MetabolicAgeYears { get; set; }
        public double BmrKcal { get; set; }
        public double BmrKj { get; set; }

        /// <summary>
        /// The percentage norms here are looked up by sex and age, unlike VisceralFatNorm, which
        /// the builder sets to a fixed range.
        /// </summary>
        public double FatKg { get; set; }
        public double FatPct { get; set; }
        public NormRange FatPctNorm { get; set; }

        public double MuscleKg { get; set; }
        public double MusclePct { get; set; }
        public NormRange MusclePctNorm { get; set; }

        public double FfmKg { get; set; }
        public double FfmPct { get; set; }
        public NormRange FfmPctNorm { get; set; }

        public double TbwL { get; set; }
        public double TbwPct { get; set; }
        public NormRange TbwPctNorm { get; set; }

        public double EcwL { get; set; }
        public double EcwPct { get; set; }
        public double IcwL { get; set; }
        public double IcwPct { get; set; }
        public double BcmKg { get; set; }
        public double DryLeanKg { get; set; }

        public double VisceralFatCm2 { get; set; }
        public NormRange VisceralFatNorm { get; set; }

        // surové hodnoty — průměr L/R
        public double? PhaseAngle50 { get; set; }
        /// <summary>
        /// Null when the raw data lacks either whole-body segment. Each value is the rounded
        /// left/right mean.
        /// </summary>
        public double? Impedance5kHz { get; set; }
        public double? Impedance50kHz { get; set; }
        public double? Impedance500kHz { get; set; }

        public BiaSegments Segments { get; set; }
    }

    /// <summary>Segmentové hodnoty: sval + tuk.</summary>
    public class BiaSegments
    {
        /// <summary>
        /// Trunk values are always numbers, while limb values stay null when the measurement has
        /// none.
        /// </summary>
        public double TrunkMuscleKg { get; set; }
        public double TrunkFatKg { get; set; }
        public double? LeftArmMuscleKg { get; set; }
        public double? RightArmMuscleKg { get; set; }
        public double? LeftLegMuscleKg { get; set; }
        public double? RightLegMuscleKg { get; set; }
        public double? LeftArmFatKg { get; set; }
        public double? RightArmFatKg { get; set; }
        public double? LeftLegFatKg { get; set; }
        public double? RightLegFatKg { get; set; }
    }

    public class HrvSection
    {
        public DateTime MeasuredAt { get; set; }
        /// <summary>
        /// The span from the first beat to the last, in seconds, rounded to 0.1.
        /// </summary>
        public double DurationSec { get; set; }

        public double HrBpm { get; set; }
        public double SdnnMs { get; set; }
        public double RmssdMs { get; set; }
        public double Nn50Pct { get; set; }
        public double Nn20Pct { get; set; }
        /// <summary>
        /// LF + HF only; VLF is not included.
        /// </summary>
        public double TotalPowerMs2 { get; set; }
        public double LfMs2 { get; set; }
        public double HfMs2 { get; set; }
        public double VlfMs2 { get; set; }
        public double LfHfRatio { get; set; }

        /// <summary>
        /// Null when no heart age could be derived from the total power.
        /// </summary>
        public HrvAgeNorm HeartAge { get; set; }

        /// <summary>Proředěno na cca 400 bodů; časová osa vzorků je zachována.</summary>
        public List<TimeValue> HrCurve { get; set; } = new List<TimeValue>();
        /// <summary>Proředěno na cca 120 bodů (čas × LF × HF).</summary>
        public List<SpectroPoint> Spectrogram { get; set; } = new List<SpectroPoint>();
        /// <summary>
        /// Pairs of consecutive beat lengths, thinned to at most 400 points.
        /// </summary>
        public List<XyPoint> Poincare { get; set; } = new List<XyPoint>();
    }

    /// <summary>
    /// Věk srdce z celkového výkonu LF+HF.
    /// </summary>
    public class HrvAgeNorm
    {
        /// <summary>Popis zdroje, jeden zdroj na řádek (\n).</summary>
        public string Source { get; set; }
        public int AgeYears { get; set; }
        public int Clamped { get; set; }
        public string Label { get; set; }
        public string Sentence { get; set; }
        /// <summary>
        /// Filled only for subject ages 20 to 80, and null otherwise.
        /// </summary>
        public double? ExpectedForOwnAgeMs2 { get; set; }
        /// <summary>Použitý kalibrační koeficient.</summary>
        public double ScaleApplied { get; set; }
    }

    public class DynSection
    {
        public DateTime MeasuredAt { get; set; }
        /// <summary>"Strength" | "Endurance".</summary>
        public string TestType { get; set; }
        /// <summary>
        /// "Left" or "Right".
        /// </summary>
        public string Hand { get; set; }
        public int HandlePositionMm { get; set; }
        public double DurationSec { get; set; }

        /// <summary>
        /// Exactly one of Strength and Endurance is set, matching TestType.
        /// </summary>
        public DynStrength Strength { get; set; }
        public DynEndurance Endurance { get; set; }
        /// <summary>
        /// Null under age 18 or when the compared force is not positive.
        /// </summary>
        public GripAgeNorm AgeNorm { get; set; }
    }

    public class DynStrength
    {
        public double MaxKg { get; set; }
        public double MeanPeakKg { get; set; }
        public double CvPct { get; set; }
        /// <summary>
        /// The time to peak of the cycle with the highest peak force, or 0 when there are no
        /// cycles.
        /// </summary>
        public int TimeToPeakMs { get; set; }
        public List<DynCycle> Cycles { get; set; } = new List<DynCycle>();
    }

    public class DynCycle
    {
        public int Index { get; set; }
        public double PeakKg { get; set; }
        public int TimeToPeakMs { get; set; }
        public double MeanKg { get; set; }
        /// <summary>
        /// Times are sample index × 0.128 s, thinned to at most 120 points.
        /// </summary>
        public List<TimeValue> Curve { get; set; } = new List<TimeValue>();
    }

    public class DynEndurance
    {
        public double MvcKg { get; set; }
        public double TargetKg { get; set; }
        /// <summary>
        /// A whole-number percentage of MVC, and 0 when MVC is not positive.
        /// </summary>
        public double TargetPct { get; set; }
        public double TargetWindowPct { get; set; }
        public double EnduranceTimeSec { get; set; }
        public double TimeOnTargetPct { get; set; }
        public double ScoredTimeSec { get; set; }
        public double FatigueIndex { get; set; }
        public double WorkKgS { get; set; }
        /// <summary>Proředěno na nejvýše 240 bodů.</summary>
        public List<TimeValue> Profile { get; set; } = new List<TimeValue>();
    }

    public class GripAgeNorm
    {
        public string Source { get; set; }
        /// <summary>
        /// The force that was compared: MVC for endurance tests, the maximum peak for strength
        /// tests.
        /// </summary>
        public double ValueKg { get; set; }
        public string OwnBandLabel { get; set; }
        public double OwnBandP50Kg { get; set; }
        public double OwnBandP10Kg { get; set; }
        public double OwnBandP90Kg { get; set; }
        public double PercentileInOwnBand { get; set; }
        public string MatchedBandLabel { get; set; }
        public string Sentence { get; set; }
        public bool BelowWeaknessCutoff { get; set; }
        public List<GripBand> Bands { get; set; } = new List<GripBand>();
    }

    public class GripBand
    {
        public string Label { get; set; }
        public int AgeFrom { get; set; }
        public double P50Kg { get; set; }
        /// <summary>
        /// Percentile bounds are nullable, while P50Kg is always present.
        /// </summary>
        public double? P10Kg { get; set; }
        public double? P90Kg { get; set; }
    }
}
