using System;
using System.Collections.Generic;

namespace JalneLor.Analysis.Ecg;

/// <summary>
/// Výsledek automatické kontroly kvality EKG.
/// </summary>
public class EcgQuality
{
    /// <summary>Verze kvalitativní logiky.</summary>
    public string Engine { get; set; } = "ecg2026.4";
    /// <summary>Celkový verdikt.</summary>
    public EcgVerdict Verdict { get; set; }
    /// <summary>Důvody verdiktu.</summary>
    public List<string> Reasons { get; set; } = new();
    /// <summary>Podíl hodnotitelného signálu.</summary>
    public double UsableFrac { get; set; }
    /// <summary>Podíl nepoužitelného signálu.</summary>
    public double RejectedFrac { get; set; }
    /// <summary>Podíl korigovaných intervalů.</summary>
    public double CorrectedFrac { get; set; }
    /// <summary>Variační koeficient NN intervalů — variabilita rytmu.</summary>
    public double RrCv { get; set; }
    /// <summary>Převažující frekvence brumu.</summary>
    public double MainsHz { get; set; }
    /// <summary>Nejdelší souvislý úsek bez hodnotitelného signálu, v sekundách.</summary>
    public double LongestHoleS { get; set; }
    /// <summary>Počet R vrcholů celkem v záznamu.</summary>
    public int BeatsTotal { get; set; }
    /// <summary>Počet R vrcholů překrytých špatným signálem.</summary>
    public int BeatsRejected { get; set; }
    /// <summary>Počet R vrcholů v opravených intervalech.</summary>
    public int BeatsCorrected { get; set; }
    /// <summary>Počet NN intervalů.</summary>
    public int NnCount { get; set; }
    /// <summary>Délka záznamu v sekundách.</summary>
    public double DurationS { get; set; }

    /// <summary>
    /// Lidsky srozumitelný souhrn problému pro operátora. Vrací null, pokud je verdikt "ok".
    /// </summary>
    public string? OperatorSummary
    {
        get
        {
            // A verdict of Ok means there is nothing to report, so the operator sees no summary.
            if (Verdict == EcgVerdict.Ok) return null;
            // The time without usable signal, e.g. UsableFrac 0.8 and DurationS 120 give "24 s z
            // 120 s". With no positive duration, it falls back to a percentage of the recording.
            var span = DurationS > 0
                ? $"{Math.Round((1 - UsableFrac) * DurationS)} s z {Math.Round(DurationS)} s"
                : $"{Math.Round(100 * (1 - UsableFrac))} % záznamu";
            // PhysicallyDamaged requires Unusable, so it must be tested before the general
            // Unusable branch. Otherwise the electrode and cable hint would never appear.
            if (PhysicallyDamaged)
                return $"po většinu doby nebyl čitelný signál EKG ({span}) — zkontrolujte elektrody a kabely";
            if (Verdict == EcgVerdict.Unusable)
                return $"srdeční stahy se nepodařilo spolehlivě rozpoznat ({span} bez hodnotitelného signálu — pohyb nebo svalové napětí)";
            // RhythmOnly holds only for Degraded, so reaching this line means the verdict is
            // Degraded.
            if (RhythmOnly)
                return $"nepravidelný rytmus / extrasystoly (korigováno {Math.Round(100 * CorrectedFrac)} % intervalů), signál je čitelný";
            // The 3 s limit matches the LongestHoleS bound in RhythmOnly, so a rhythm-only record
            // never lands here.
            if (LongestHoleS > 3)
                return $"artefakty v záznamu, nejdelší úsek bez hodnotitelného signálu {Math.Round(LongestHoleS)} s";
            return "artefakty v záznamu";
        }
    }

    /// <summary>
    /// Text do protokolu pro hodnotitele: u degraded omezená hodnotitelnost nálezu, u unusable nehodnotitelný
    /// nález. Jinak vrací null.
    /// </summary>
    public string? EvaluatorNote
    {
        get
        {
            switch (Verdict)
            {
                case EcgVerdict.Degraded:
                    // Rhythm problems point the evaluator to editing intervals, and artifacts
                    // point to excluding them. The wording follows that split.
                    if (RhythmOnly)
                        return "V záznamu je nepravidelný rytmus / extrasystoly, část intervalů byla korigována; hodnotitelnost nálezu je omezená. Intervaly lze upravit ručně v editoru EKG (viz návod).";
                    return "V záznamu jsou artefakty, hodnotitelnost nálezu je omezená. Artefakty lze vyřadit ručně v editoru EKG (viz návod).";
                case EcgVerdict.Unusable:
                    return "V záznamu jsou četné artefakty, nález je nehodnotitelný. Artefakty lze vyřadit ručně v editoru EKG (viz návod).";
                default:
                    return null;
            }
        }
    }

    /// <summary>
    /// Krátký popis verdiktu; u degraded rozlišuje nepravidelný rytmus.
    /// </summary>
    public string VerdictText
    {
        get
        {
            switch (Verdict)
            {
                case EcgVerdict.Ok:
                    return "signál OK";
                case EcgVerdict.Degraded:
                    return RhythmOnly ? "nepravidelný rytmus" : "snížená kvalita signálu";
                // This covers Unusable and any other verdict value.
                default:
                    return "nehodnotitelný signál";
            }
        }
    }

    /// <summary>
    /// Nehodnotitelný záznam, u něhož alespoň polovina intervalů vykazuje fyzickou závadu (elektrody, kabely).
    /// </summary>
    public bool PhysicallyDamaged => Verdict == EcgVerdict.Unusable && PhysicalBadFrac >= 0.5;

    /// <summary>Záznam se sníženou kvalitou, jehož problémem je hlavně nepravidelný rytmus, ne čitelnost signálu.</summary>
    public bool RhythmOnly => Verdict == EcgVerdict.Degraded && UsableFrac >= 0.9 && RejectedFrac < 0.15 && LongestHoleS <= 3 && CorrectedFrac >= 0.05;

    /// <summary>
    /// Podíl intervalů označených jako fyzická závada.
    /// </summary>
    public double PhysicalBadFrac { get; set; }
}
