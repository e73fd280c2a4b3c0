using System;

namespace JalneLor.Analysis.Ecg;

/// <summary>
/// Result of a QRS detection run: the beat template, the correlation trace,
/// candidate / accepted / rejected peak indices and the parameters used for gating.
/// </summary>
public class QrsDetection
{
    public double[] Template { get; set; }
    public double[] Ncc { get; set; }
    /// <summary>
    /// These arrays default to empty so they can be read without null checks. Template and Ncc stay
    /// null until set.
    /// </summary>
    public int[] Pt { get; set; } = Array.Empty<int>();
    public int[] Accepted { get; set; } = Array.Empty<int>();
    public int[] Rejected { get; set; } = Array.Empty<int>();
    public double AmpRef { get; set; }
    public int RrExp { get; set; }
    public int FidOffset { get; set; }
    public int Polarity { get; set; } = 1;
    public bool LocalTemplate { get; set; }
}
