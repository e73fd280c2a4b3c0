/*
 * Holds the beats of one time slice of a segment and derives time-domain HRV statistics from them.
 * Create selects the beats and precomputes successive differences. Every getter returns 0 or a
 * default beat when the slice is empty, so SuccDiff, which is left null in that case, is never
 * read.
 */
using MathNet.Numerics.Statistics;
using JalneLor.Analysis;
using JalneLor.ReportsV2.Trendy;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime;

namespace JalneLor.Analysis
{
    internal class RRSegment
    {
        public List<HeartBeat> RR;
        /// <summary>
        /// Successive differences of beat lengths; null when the slice is empty.
        /// </summary>
        public double[] SuccDiff;

        /// <summary>
        /// Keeps beats that start at or after from and end before to (Position + Length &lt; to).
        /// SuccDiff[i − 1] = previous minus current length; for example, lengths 800, 820, 790 give
        /// −20 and 30.
        /// </summary>
        public static RRSegment Create(HrvSegment s, int from, int to)
        {
            RRSegment r = new RRSegment
            {
                RR = s.HeartBeats.Where(x => x.Position >= from && (x.Position + x.Length) < to).ToList()
            };
            if (r.RR.Count > 0)
            {
                double[] rr = r.RR.Select(x => (double)x.Length).ToArray();
                r.SuccDiff = new double[r.RR.Count - 1];
                for (int i = 1; i < r.RR.Count; i++) r.SuccDiff[i - 1] = rr[i - 1] - rr[i];
            }
            return r;
        }

        internal float GetAverageHR()
        {
            if (RR.Count == 0) return 0;
            return (float)RR.Average(x => x.iHR);
        }

        internal float GetAverageRR()
        {
            if (RR.Count == 0) return 0;
            return (float)RR.Average(x => x.Length);
        }

        internal float GetMaxHR()
        {
            if (RR.Count == 0) return 0;
            return (float)RR.Max(x=>x.iHR);
        }

        internal float GetMinHR()
        {
            if (RR.Count == 0) return 0;
            return (float)RR.Min(x => x.iHR);
        }

        internal HeartBeat GetMaxByHR()
        {
            if (RR.Count == 0) return new HeartBeat();
            return RR.MaxBy(x => x.iHR);
        }

        internal HeartBeat GetMinByHR()
        {
            if (RR.Count == 0) return new HeartBeat();
            return RR.MinBy(x => x.iHR);
        }

        internal float GetSDSD()
        {
            if (RR.Count == 0) return 0;
            // Standard deviation of the successive differences computed in Create.
            return (float)Statistics.StandardDeviation(SuccDiff);
        }

        internal float GetSDRR()
        {
            if (RR.Count == 0) return 0;
            return (float)Statistics.StandardDeviation(RR.Select(x => (double)x.Length));
        }

        /// <summary>
        /// Mean of squared successive differences, with no square root taken; with a single beat
        /// SuccDiff is empty and the result is 0/0 = NaN.
        /// </summary>
        internal float GetMSSD()
        {
            if (RR.Count == 0) return 0;
            return (float)(SuccDiff.Sum(x => x * x) / SuccDiff.Length);
        }
    }
}
