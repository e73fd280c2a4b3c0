namespace JalneLor.Analysis.Ecg
{
    /// <summary>
    /// Quality verdict of the single-lead ECG rate and rhythm analysis.
    /// </summary>
    public enum EcgVerdict { Ok = 0, Degraded, Unusable }

    /// <summary>
    /// Per-beat interval flags.
    /// </summary>
    public enum NnFlag { N = 0, Ectopic, Long, Short, Missed, Extra, Gap }
}
