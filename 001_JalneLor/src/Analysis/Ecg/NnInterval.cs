namespace JalneLor.Analysis.Ecg;

/// <summary>
/// Interval mezi dvěma sousedními tepy.
/// </summary>
public class NnInterval
{
    /// <summary>Index vzorku prvního tepu intervalu (1 kHz, tedy ms).</summary>
    public int Pos { get; set; }
    /// <summary>Délka intervalu v ms; u označených intervalů délka po korekci.</summary>
    public double Len { get; set; }
    /// <summary>Třída intervalu.</summary>
    public NnFlag Flag { get; set; }
}
