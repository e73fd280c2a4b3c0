/*
 * Computes time-domain heart-rate variability figures from beats whose Length is an interval in
 * milliseconds. The constructor copies the lengths into Intervals and fills SuccDiff with
 * differences of neighbouring intervals, and each Get method derives one figure from those arrays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace JalneLor.Analysis
{
    /// <summary>
    /// Třída obsahující časové HRV údaje
    /// </summary>
    public class HRTimeDomain
    {

        public List<HeartBeat> HeartBeats { get; set; }

        private double[] Intervals;
        private double[] SuccDiff;
        private double[] BPMs;

        public HRTimeDomain()
        {
        }

        /// <summary>
        /// Needs at least one beat, since SuccDiff is sized Intervals.Length - 1;
        /// HrvSegment.CalulateTimeDomain only calls it with two or more.
        /// </summary>
        public HRTimeDomain(List<HeartBeat> nn)
        {
            this.HeartBeats = nn;

            Intervals = nn.Select(x => (double)x.Length).ToArray();
            BPMs = nn.Select(x => x.iHR).ToArray();

            SuccDiff = new double[Intervals.Length - 1];
            for (int i = 1; i < HeartBeats.Count; i++)
            {
                // Earlier minus later; the figures below square it, take its absolute value or its
                // spread, so the sign does not change them.
                SuccDiff[i - 1] = Intervals[i - 1] - Intervals[i];
            }
        }

        public double GetHR() => 60000 / Intervals.Average();
        public double GetSDNN() => MathNet.Numerics.Statistics.Statistics.StandardDeviation(Intervals);
        public double GetSDSD() => MathNet.Numerics.Statistics.Statistics.StandardDeviation(SuccDiff);
        public double GetMSSD() => SuccDiff.Sum(x => x * x) / SuccDiff.Length;
        public double GetRMSSD() => Math.Sqrt(SuccDiff.Sum(x => x * x) / SuccDiff.Length);
        /// <summary>
        /// Example: intervals 800, 850, 780 give differences -50 and 70; only 70 exceeds 50, so
        /// NN50 is 50 %, and RMSSD is sqrt((2500+4900)/2) ≈ 60.8.
        /// </summary>
        public double GetNN50() => (double)SuccDiff.Where(x => Math.Abs(x) > 50).Count() / (double)(SuccDiff.Length) * 100;
        public double GetNN20() => (double)SuccDiff.Where(x => Math.Abs(x) > 20).Count() / (double)(SuccDiff.Length) * 100;
    }
}
