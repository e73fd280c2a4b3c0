/*
 * Holds the two built-in reference fixtures for checking the device, each with expected impedance
 * Z and phase Pa per segment and frequency plus warning and error tolerances, and lets the
 * Expected table be replaced by a JSON file. BuiltIn builds the defaults. Load looks for
 * "reference_{kind}.json" in a folder and, if it holds points, takes its Expected table as a whole
 * while keeping the name, wiring and every tolerance from the built-in fixture. SaveOverride
 * writes the mean values of a session's statistics to that same path, so the next Load of that
 * kind picks them up. Evaluation reads the table through Get and ZLimits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace JalneLor.Analysis.DeviceTest;

/// <summary>
/// Referenční soupravka pro kontrolu přístroje:
/// <list type="bullet">
///   <item>Simulátor těla ALSAREX — na každou končetinu se připnou oba klipy dané končetiny
///         na mosazný šroub.</item>
///   <item>Odporová reference 4 × 240 Ω — oba klipy každé ruky na jeden konec krabičky,
///         oba klipy každé nohy na druhý konec.</item>
/// </list>
///
/// Očekávané hodnoty Z a fáze pro každý segment a kmitočet jsou v <see cref="Expected"/>;
/// lze je přepsat uloženou referencí (<see cref="SaveOverride"/>, <see cref="Load"/>).
/// </summary>

public sealed class DeviceTestFixture
{
    /// <summary>
    /// These strings are the keys of Expected and of the saved JSON, so renaming one stops earlier
    /// override files from matching.
    /// </summary>
    public const string LeftArm = "LeftArm";
    public const string RightArm = "RightArm";
    public const string LeftLeg = "LeftLeg";
    public const string RightLeg = "RightLeg";
    public const string Trunk = "Trunk";
    public const string WholeBodyL = "WholeBodyL";
    public const string WholeBodyR = "WholeBodyR";

    /// <summary>Segmenty v závěrečném vyhodnocení: každá končetina zvlášť, pak trup a obě strany celého těla.</summary>
    public static readonly string[] Segments =
        { LeftArm, RightArm, LeftLeg, RightLeg, Trunk, WholeBodyL, WholeBodyR };

    /// <summary>Končetiny.</summary>
    public static readonly string[] Limbs =
        { LeftArm, RightArm, LeftLeg, RightLeg };

    /// <summary>
    /// Frequency keys of the inner Expected dictionaries; SaveOverride stores points only for these
    /// three.
    /// </summary>
    public static readonly int[] Frequencies = { 5000, 50000, 500000 };

    /// <summary>
    /// Display labels keyed by segment constant; CzShort below holds the shorter forms.
    /// </summary>
    public static readonly Dictionary<string, string> Cz = new()
    {
        [LeftArm] = "levá ruka",
        [RightArm] = "pravá ruka",
        [LeftLeg] = "levá noha",
        [RightLeg] = "pravá noha",
        [Trunk] = "trup",
        [WholeBodyL] = "celé tělo L",
        [WholeBodyR] = "celé tělo P",
    };
    public static readonly Dictionary<string, string> CzShort = new()
    {
        [LeftArm] = "L ruka",
        [RightArm] = "P ruka",
        [LeftLeg] = "L noha",
        [RightLeg] = "P noha",
        [Trunk] = "Trup",
        [WholeBodyL] = "Tělo L",
        [WholeBodyR] = "Tělo P",
    };

    /// <summary>Formát uloženého přepisu reference.</summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Load replaces this with the capture date and device serial number of the override file.
    /// </summary>
    public string ReferenceSource { get; set; } = "vestavěné hodnoty";

    public DeviceTestFixtureKind Kind { get; init; }
    public string Name { get; init; }
    public string Wiring { get; init; }

    // ── hodnoty a povolené odchylky ──────────────────────────────────────
    public Dictionary<string, Dictionary<int, ExpectedPoint>> Expected { get; init; } = new();

    /// <summary>
    /// Z tolerances in percent of the expected Z below 500000; the 500k pair applies at and above
    /// 500000.
    /// </summary>
    public double WarnPct { get; init; } = 1;
    public double ErrPct { get; init; } = 3;
    public double WarnPct500k { get; init; } = 2;
    public double ErrPct500k { get; init; } = 5;
    /// <summary>
    /// Fixed ohm limits used for the trunk and for any point whose expected Z is below 50.
    /// </summary>
    public double TrunkWarnOhm { get; init; } = 0.6;
    public double TrunkErrOhm { get; init; } = 1.5;
    /// <summary>
    /// Load copies these and all other tolerances from the built-in fixture, so an override file
    /// cannot change them.
    /// </summary>
    public double PaWarnDeg { get; init; } = 1;
    public double PaErrDeg { get; init; } = 2.5;
    public double PaMinZ { get; init; } = 5;
    public double SpreadWarnFactor { get; init; } = 0.5;
    public bool  Provisional { get; init; }
    /// <summary>
    /// Returns absolute ohm allowances, not percentages. For a limb at 50000 with Z 221.7 this
    /// gives 2.217 warn and 6.651 error. At 500000 with Z 193.0 it gives 3.86 and 9.65. A missing
    /// point gives (NaN, NaN).
    /// </summary>
    public (double warn, double err) ZLimits(string seg, int f)
    {
        var e = Get(seg, f);
        if (e == null) return (double.NaN, double.NaN);
        // At 1 % a 20 Ω trunk would allow only 0.2 Ω, so small impedances get the fixed 0.6 / 1.5
        // Ω limits instead.
        if (seg == Trunk || e.Z < 50)
            return (TrunkWarnOhm, TrunkErrOhm);
        return f >= 500000
            ? (e.Z * WarnPct500k / 100, e.Z * ErrPct500k / 100)
            : (e.Z * WarnPct / 100, e.Z * ErrPct / 100);
    }

    /// <summary>
    /// Returns null when either the segment or the frequency is missing, which can happen with
    /// override files because SaveOverride skips points that have no data.
    /// </summary>
    public ExpectedPoint? Get(string seg, int f)
    {
        return Expected.TryGetValue(seg, out var d) && d.TryGetValue(f, out var e) ? e : null;
    }

    /// <summary>Vestavěný simulátor těla ALSAREX.</summary>
    public static DeviceTestFixture BodySimulator()
    {
        // Each loop pass creates a new inner dictionary, so limbs do not share one table and
        // editing one segment leaves the others unchanged.
        var f = new DeviceTestFixture
        {
            Kind = DeviceTestFixtureKind.BodySimulator,
            Name = "Simulátor těla alsarex",
            Wiring = "Na každou končetinu simulátoru připněte oba klipy dané končetiny "
                   + "(červený i černý) na mosazný šroub.",
            Provisional = false
        };

        foreach (var s in Limbs)
        {
            f.Expected[s] = new Dictionary<int, ExpectedPoint>
            {
                [5000]   = new() { Z = 239.7, Pa = 0.97 },
                [50000]  = new() { Z = 221.7, Pa = 5.97 },
                [500000] = new() { Z = 193.0, Pa = 1.65 },
            };
        }
        f.Expected[Trunk] = new Dictionary<int, ExpectedPoint>
        {
            [5000]   = new() { Z = 20.0, Pa = -0.2 },
            [50000]  = new() { Z = 20.0, Pa = -0.3 },
            [500000] = new() { Z = 19.8, Pa = -0.5 },
        };
        foreach (var s in new[] { WholeBodyL, WholeBodyR })
        {
            f.Expected[s] = new Dictionary<int, ExpectedPoint>
            {
                [5000]   = new() { Z = 499.5, Pa = 0.92 },
                [50000]  = new() { Z = 463.6, Pa = 5.67 },
                [500000] = new() { Z = 406.0, Pa = 1.30 },
            };
        }
        return f;
    }

    /// <summary>Vestavěná odporová reference (4 × 240 Ω).</summary>
    public static DeviceTestFixture ResistorRig()
    {
        var f = new DeviceTestFixture
        {
            Kind = DeviceTestFixtureKind.ResistorRig,
            Name = "Odporová reference 4 × 240 Ω",
            Wiring = "Oba klipy každé ruky na dva šrouby na jednom konci krabičky, "
                   + "oba klipy každé nohy na druhý konec; na každý šroub oba klipy dané končetiny.",
            Provisional = false
        };

        // The limbs expect 240 Ω with zero phase, with small additions of 0.1 or 0.2 Ω.
        const double ohm = 240.0, ph = 0;
        foreach (var s in Limbs)
        {
            f.Expected[s] = new Dictionary<int, ExpectedPoint>
            {
                [5000]   = new() { Z = ohm + 0.1, Pa = ph, },
                [50000]  = new() { Z = ohm + 0.1, Pa = ph, },
                [500000] = new() { Z = ohm + 0.2, Pa = ph, },
            };
        }
        f.Expected[Trunk] = new Dictionary<int, ExpectedPoint>
        {
            [5000] = new() { Z = 20.0, Pa = -0.1 },
            [50000] = new() { Z = 20.0, Pa = -0.2 },
            [500000] = new() { Z = 20.0, Pa = -0.4 },
        };
        foreach (var s in new[] { WholeBodyL, WholeBodyR })
        {
            f.Expected[s] = new Dictionary<int, ExpectedPoint>
            {
                [5000] = new() { Z = 500.2, Pa = ph },
                [50000] = new() { Z = 500.2, Pa = ph },
                [500000] = new() { Z = 500.3, Pa = ph },
            };

        }
        return f;
    }

    /// <summary>
    /// Any kind other than ResistorRig yields the body simulator.
    /// </summary>
    public static DeviceTestFixture BuiltIn(DeviceTestFixtureKind kind)
    {
        return kind == DeviceTestFixtureKind.ResistorRig
            ? ResistorRig()
            : BodySimulator();
    }

    /// <summary>Cesta k souboru s přepsanými hodnotami soupravky.</summary>
    public static string OverridePath(string folder, DeviceTestFixtureKind kind)
    {
        // The file name comes from the enum name, e.g. ResistorRig gives
        // "reference_ResistorRig.json".
        return Path.Combine(folder, $"reference_{kind}.json");
    }

    /// <summary>
    /// Soupravka k vyhodnocení: přepsané hodnoty, pokud existují, jinak vestavěné
    /// (hodnoty se přebírají jako celek).
    /// </summary>
    public static DeviceTestFixture Load(DeviceTestFixtureKind kind, string? folder)
    {
        // The built-in fixture is returned when there is no folder, no file, or a file without
        // points.
        var builtin = BuiltIn(kind);
        if (folder == null) return builtin;
        var path = OverridePath(folder, kind);
        if (!File.Exists(path)) return builtin;
        // Any read or parse exception falls back silently to the built-in values.
        try
        {
            var r = JsonSerializer.Deserialize<ReferenceFile>(File.ReadAllText(path));
            if (r?.Expected == null || r.Expected.Count == 0) return builtin;
            // Segments or frequencies missing from the file are not filled from the built-in
            // table; Get returns null for them.
            return new DeviceTestFixture
            {
                Kind = builtin.Kind,
                Name = builtin.Name,
                Wiring = builtin.Wiring,
                Provisional = false,
                ReferenceSource = $"reference z {r.CapturedAt:d} ({r.DeviceSN ?? "?"})",
                Expected = r.Expected,
                WarnPct = builtin.WarnPct, ErrPct = builtin.ErrPct,
                WarnPct500k = builtin.WarnPct500k, ErrPct500k = builtin.ErrPct500k,
                TrunkWarnOhm = builtin.TrunkWarnOhm, TrunkErrOhm = builtin.TrunkErrOhm,
                PaWarnDeg = builtin.PaWarnDeg, PaErrDeg = builtin.PaErrDeg, PaMinZ = builtin.PaMinZ,
                SpreadWarnFactor = builtin.SpreadWarnFactor,
            };
        }
        catch
        {
            return builtin;
        }
    }

    /// <summary>Uloží naměřené průměry jako přepsané hodnoty zvolené soupravky.</summary>
    public static string SaveOverride(DeviceTestSession session, string folder)
    {
        // Creates the folder if needed; WriteAllText below overwrites any earlier override for the
        // same kind.
        Directory.CreateDirectory(folder);
        var r = new ReferenceFile
        {
            CapturedAt = DateTime.Now,
            DeviceSN = session.DeviceSN,
            Firmware = session.Firmware,
            Runs = session.Runs.Count(x => x.Ok),
        };
        // Every segment gets an entry, even one with no points; frequencies without a statistic or
        // with N of 0 are left out.
        foreach (var seg in Segments) {
            r.Expected[seg] = new Dictionary<int, ExpectedPoint>();
            foreach (var f in Frequencies) {
                var st = session.Stat(seg, f);
                if (st == null || st.N == 0) continue;
                r.Expected[seg][f] = new ExpectedPoint
                {
                    Z  = Math.Round(st.MeanZ,  1),
                    Pa = Math.Round(st.MeanPa, 2),
                };
            }
        }
        // The path comes from the session's fixture kind, so a later Load of that kind reads this
        // file.
        var p = OverridePath(folder, session.FixtureKind);
        // The options indent the JSON and leave out null fields such as a missing serial number or
        // firmware.
        File.WriteAllText(p, JsonSerializer.Serialize(r, Json));
        return p;
    }

    /// <summary>
    /// Layout of the override file. Load reads it with default options, so property names must keep
    /// this casing.
    /// </summary>
    public sealed class ReferenceFile
    {
        public DateTime CapturedAt { get; set; }
        public string? DeviceSN { get; set; }
        public string? Firmware { get; set; }
        public int Runs { get; set; }
        public Dictionary<string, Dictionary<int, ExpectedPoint>> Expected { get; set; } = new();
    }

    /// <summary>
    /// Expected impedance in ohms and phase in degrees for one segment and frequency.
    /// </summary>
    public sealed class ExpectedPoint
    {
        public double Z { get; set; }
        public double Pa { get; set; }
    }
}
