namespace JalneLor.ReportsV2.Combined
{
    /// <summary>Bod křivky v čase (s).</summary>
    public record TimeValue(double T, double V);

    /// <summary>Bod Poincarého grafu (ms, ms).</summary>
    public record XyPoint(double X, double Y);

    /// <summary>Bod spektrogramu: čas (s), výkon LF a HF (ms²).</summary>
    public class SpectroPoint
    {
        public double T { get; set; }
        public double Lf { get; set; }
        public double Hf { get; set; }
    }
}
