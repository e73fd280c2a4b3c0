namespace JalneLor.Analysis
{
    public class HeatMapSettings
    {
        /// <summary>
        /// Fmin, in Hz
        /// </summary>
        public const double MinFrq = 0.04;
        /// <summary>
        /// Fmax, in Hz
        /// </summary>
        public const double MaxFrq = 0.4;
        /// <summary>
        /// Fdiv, in Hz
        /// </summary>
        public const double LFHFSplit = 0.15;


        /// <summary>
        /// GetHeatMap relies on these dimensions to reshape the decoded flat byte array.
        /// </summary>
        public int Width { get; set; }
        public int Height { get; set; }
    }
}
