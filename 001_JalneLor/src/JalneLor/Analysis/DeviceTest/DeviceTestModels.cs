/*
 * Data model of a device test session: per-run points compare measured Z and phase with expected
 * values, per segment and frequency statistics span the runs, and the session holds the verdict
 * and is saved as JSON. Severities are combined with Math.Max on their integer values, so the
 * order of enum values must rank severity. Properties marked JsonIgnore are not written and are
 * recomputed after loading.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace JalneLor.Analysis.DeviceTest;

public sealed class DeviceTestPoint
{
    /// <summary>
    /// Below 5 Ω the percentage deviation is NaN; the statistics use the same limit.
    /// </summary>
    public const double PctMinZ = 5;   // pod touto hodnotou není procentní odchylka definována

    public string Segment { get; set; }
    public int    Frequency { get; set; }
    public double Z { get; set; }
    public double Pa { get; set; }
    public double ExpectedZ { get; set; }
    public double ExpectedPa { get; set; }

    /// <summary>
    /// Example: Z 242.4 against an expected 240.1 gives DevOhm 2.3 and DevPct about 0.96.
    /// </summary>
    public double   DevOhm => Z - ExpectedZ;
    public double   DevPct => ExpectedZ >= PctMinZ
                                         ? (Z - ExpectedZ) / ExpectedZ * 100 : double.NaN;
    public double   DevPa => Pa - ExpectedPa;
    public DeviceTestSeverity ZSeverity { get; set; }
    public DeviceTestSeverity PaSeverity { get; set; }

    /// <summary>
    /// The worse of the Z and phase severities.
    /// </summary>
    [JsonIgnore]
    public DeviceTestSeverity Severity => (DeviceTestSeverity)Math.Max((int)ZSeverity, (int)PaSeverity);
}

public sealed class DeviceTestRun
{
    public int      Index { get; set; }
    public DateTime Time { get; set; }
    public double   DurationSec { get; set; }
    /// <summary>
    /// Defaults to true, so a run only counts as failed when this is set to false.
    /// </summary>
    public bool     Ok { get; set; } = true;         // false = run didn't complete (error)
    public string?  Error { get; set; }
    public List<DeviceTestPoint> Points { get; set; } = new();

    public DeviceTestSeverity Severity { get; set; }
    /// <summary>
    /// Returns the first matching point, or null.
    /// </summary>
    public DeviceTestPoint? Point(string seg, int f) =>
        Points.FirstOrDefault(p => p.Segment == seg && p.Frequency == f);

    public DeviceTestSeverity SegmentSeverity(string seg)
    {
        var pts = Points.Where(p => p.Segment == seg).ToList();
        // A segment with no points counts as an error, so missing data is never treated as a pass.
        return pts.Count == 0 ? DeviceTestSeverity.Error : pts.Max(p => p.Severity);  // zero points ⇒ err
    }
    public List<string> Findings { get; set; } = new();
}

public sealed class DeviceTestStat
{
    public string Segment { get; set; }
    public int    Frequency { get; set; }
    public int    N { get; set; }
    public double ExpectedZ { get; set; }
    public double ExpectedPa { get; set; }
    public double MeanZ { get; set; }
    public double SdZ { get; set; }
    public double MinZ { get; set; }
    public double MaxZ { get; set; }
    public double MeanPa { get; set; }
    public double MinPa { get; set; }
    public double MaxPa { get; set; }
    public double MaxAbsDevOhm { get; set; }

    /// <summary>
    /// Example: MaxAbsDevOhm 3.0 against an expected 240 gives 1.25 %.
    /// </summary>
    public double MaxAbsDevPct => ExpectedZ >= DeviceTestPoint.PctMinZ
                                                   ? MaxAbsDevOhm / ExpectedZ * 100 : double.NaN;

    public double MeanDevPct => ExpectedZ >= DeviceTestPoint.PctMinZ
                                              ? (MeanZ - ExpectedZ) / ExpectedZ * 100 : double.NaN;
    /// <summary>
    /// Spread between the lowest and highest Z across the runs.
    /// </summary>
    public double SpreadZ => MaxZ - MinZ;

    public DeviceTestSeverity Severity { get; set; }
    public bool Unstable { get; set; }
}

public sealed class DeviceTestSession
{
    /// <summary>
    /// Written into every saved session as Schema.
    /// </summary>
    public const int SchemaVersion = 1;

    public int    Schema { get; set; } = SchemaVersion;
    public DeviceTestFixtureKind FixtureKind { get; set; }
    public string FixtureName { get; set; }
    public string ReferenceSource { get; set; }
    public bool   ReferenceProvisional { get; set; }
    public DeviceTestMode Mode { get; set; }
    public int PlannedRuns { get; set; }
    public DateTime Start { get; set; }
    public DateTime? End { get; set; }
    public string? DeviceSN { get; set; }
    public string? Firmware { get; set; }
    public string? Software { get; set; }

    public double BatteryVolt { get; set; }
    public int    BatteryPct { get; set; }
    public string? Operator { get; set; }
    public string? Note { get; set; }
    public string? PracticeName { get; set; }

    public List<DeviceTestRun> Runs { get; set; } = new();
    public List<DeviceTestStat> Stats { get; set; } = new();

    public DeviceTestSeverity Verdict { get; set; }
    public string VerdictText { get; set; }
    public List<string> Summary { get; set; } = new();
    public List<string> Events { get; set; } = new();

    [JsonIgnore] public int RunsOk      => Runs.Count(r => r.Ok);
    [JsonIgnore] public int RunsFailed  => Runs.Count(r => !r.Ok);
    /// <summary>
    /// The warning and error counts include only completed runs; failed runs are counted in
    /// RunsFailed.
    /// </summary>
    [JsonIgnore] public int RunsWithWarning => Runs.Count(r => r.Ok && r.Severity == DeviceTestSeverity.Warning);
    [JsonIgnore] public int RunsWithError => Runs.Count(r => r.Ok && r.Severity == DeviceTestSeverity.Error);
    /// <summary>
    /// While End is null the duration keeps growing with the current time.
    /// </summary>
    [JsonIgnore] public TimeSpan Duration => (End ?? DateTime.Now) - Start;

    /// <summary>
    /// Returns null when no statistic exists; SaveOverride skips such points.
    /// </summary>
    public DeviceTestStat? Stat(string seg, int f) =>
        Stats.FirstOrDefault(s => s.Segment == seg && s.Frequency == f);

    // ── snímek na disk ───────────────────────────────────────────

    public static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
    };

    /// <summary>
    /// The options write enums as names and allow NaN and Infinity as named literals, so NaN
    /// percentages can be serialized and read back.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(this, Json);

    public void Save(string path)
    {
        // Resolving the full path first means a bare file name gets a folder of the current
        // directory.
        var folder = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
        File.WriteAllText(path, ToJson());
    }

    /// <summary>
    /// Throws if the file is missing or the JSON is invalid, and returns null for a literal null
    /// document.
    /// </summary>
    public static DeviceTestSession? Load(string path) =>
        JsonSerializer.Deserialize<DeviceTestSession>(File.ReadAllText(path), Json);

    /// <summary>
    /// Precise to the minute, so two sessions started in the same minute get the same base name.
    /// </summary>
    public string BaseFileName => $"KONTROLA_{Start:yyyy_MM_dd_HH_mm}";
}
