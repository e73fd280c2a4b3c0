using JalneLor.Device;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime;

namespace JalneLor.Analysis
{
    /// <summary>
    /// Code common to older ScanP and newer EW2 systems.
    /// </summary>;
    class BTTest
    {
        /// <summary>
        /// Keeps the first and last points unconditionally and drops a middle point only when it
        /// differs by more than 20% from both neighbours. For example, prev 800, current 1000 and
        /// next 820 give 0.25 and about 0.22, so the point is dropped. An empty list throws from
        /// First().
        /// </summary>
        protected static List<HrvPoint> CleanOutliers(List<HrvPoint> filtered)
        {
            List<HrvPoint> cleaned = new List<HrvPoint>();
            cleaned.Add(filtered.First());
            for (int i = 1; i < filtered.Count - 1; i++)
            {
                // Compares against the last kept point rather than filtered[i - 1], so a dropped
                // outlier never becomes the reference for the next point.
                HrvPoint prev = cleaned.Last();
                HrvPoint current = filtered[i];
                HrvPoint next = filtered[i + 1];

                double prevDiff = (double)Math.Abs(current.length - prev.length) / prev.length;
                double nextDiff = (double)Math.Abs(current.length - next.length) / next.length;

                // Only include if not an outlier
                if (!(prevDiff > 0.2 && nextDiff > 0.20))
                {
                    cleaned.Add(current);
                }
            }
            cleaned.Add(filtered.Last());
            return cleaned;
        }
        /// <summary>
        /// Tolerance is ±50% for "EW2" data and ±35% otherwise. Fewer than 5 input beats return an
        /// empty list.
        /// </summary>
        protected static List<HrvPoint> CleanUpRRv2(List<HrvPoint> intervals, BTRawData rawData)
        {
            double percentTolerance;
            percentTolerance = rawData.Type == "EW2" ? 0.50 : 0.35;
            // ─── 0. Trivial early-outs + gather extra signals ────────────────────────
            var tmp = new List<HrvPoint>();
            var retval = new List<HrvPoint>();
            var extraBeats = rawData.GetAdditions();
            var noiseMarks = rawData.GetRemovals();

            if (intervals.Count < 5)                        // not enough for robust stats
                return retval;

            // ─── 1. Remove beats that clash with “remove” signalling ────────────────
            if (noiseMarks != null && noiseMarks.Count > 0)
            {
                foreach (var beat in intervals)
                {
                    bool collides = noiseMarks.Any(x => Math.Abs(x - beat.position) <= 200);   // pad by ±200 samples
                    if (!collides) tmp.Add(beat);
                }
                intervals = tmp;
            }

            // ─── 2. Insert ECG-spotted beats that the computed list might have missed ─
            //	In BERT there were many instances where ECG was seeing premature peaks that were not 
            //	 reflected in the data from the EW. To address this we allow our algorithm to infer RR intervals
            //	 based on ECG. Since originally this was found in BERT, it may not be true for a Europilus or 
            //	 other system.
            if (extraBeats != null && extraBeats.Count > 0)
            {
                // Added beats get length 0 as a placeholder. The list must be re-sorted because
                // step 3 derives each length from the gap to the next position.
                intervals.AddRange(extraBeats.Select(x => new HrvPoint(x, 0)));
                intervals = intervals.OrderBy(x => x.position).ToList();
            }

            // ─── 3. Compute preliminary RR lengths (all but last beat) ──────────────
            for (int i = 0; i < intervals.Count - 1; i++)
            {
                var h = intervals[i];
                // The last beat keeps whatever length it came in with, because no following
                // position exists.
                h.length = (short)(intervals[i + 1].position - h.position);
                intervals[i] = h;
            }

            // ─── 4. Global average and robust local median ──────────────────────────

            double avg = intervals.Average(x => x.length);
            _ = intervals.Take(3)
               .Select(x => (int)x.length)
               .ToList()
               .Median();

            // ─── 5. Walk the list, accept or repair each RR ──────────────────────────
            bool skipNext = false;

            for (int i = 0; i < intervals.Count; i++)
            {
                // Skips the beat whose length was already merged into the previous accepted
                // interval.
                if (skipNext) { skipNext = false; continue; }

                // Until four beats are accepted, each beat is judged against the global average
                // using exclusive bounds. With avg 800 and tolerance 0.35, only lengths strictly
                // between 520 and 1080 pass. A rejected beat leaves the method in this stage.
                if (retval.Count < 4)                       // bootstrap stage
                {
                    if (intervals[i].length > avg * (1.0 - percentTolerance) && intervals[i].length < avg * (1.0 + percentTolerance))
                    {
                        retval.Add(intervals[i]);
                    }
                }

                else                                       //  last 3 beats ⇒ more reliable
                {
                    // retval holds at least four beats here, so this is always the median of
                    // exactly the last three accepted lengths.
                    double median = retval
                                    .Skip(Math.Max(0, retval.Count() - 3))
                                    .Select(x => (int)x.length)
                                    .ToList()
                                    .Median();

                    // (a) Potential premature peak – try joining with next beat length
                    if (intervals[i].length > median * (1.0 - percentTolerance) &&
                        intervals[i].length < median * (1.0 + percentTolerance))
                    {
                        retval.Add(intervals[i]);
                    }
                    else if (intervals[i].length < median * (1.0 + percentTolerance) && i < intervals.Count - 2)
                    {
                        int joinedLen = intervals[i].length + intervals[i + 1].length;
                        if (joinedLen < median * (1.0 + percentTolerance))
                        {
                            // Copy, modify and write back, so the list entry itself carries the
                            // merged length.
                            var h = intervals[i];
                            h.length = (short)joinedLen;
                            intervals[i] = h;
                            retval.Add(intervals[i]);
                            skipNext = true;                // consume beat (i+1)
                        }
                    }
                    // else: obviously erroneous – simply drop it
                }
            }
            return retval;
        }

        /// <summary>
        /// Uses the population SD, dividing by N. A value is dropped only if it lies strictly more
        /// than 2 SD from the mean. With 5 or fewer values nothing can exceed that, because the
        /// largest possible deviation is (n-1)/√n SD, which is 1.79 for n = 5. An empty list throws
        /// from Average().
        /// </summary>
        private static List<double> StatisticalOutLierAnalysis(List<double> allNumbers)
        {
            List<double> cleaned =new List<double>();
            List<double> outliers = new List<double>();
            double avg = allNumbers.Average();
            double sd = Math.Sqrt(allNumbers.Average(v => Math.Pow(v - avg, 2)));

            foreach (double rr in allNumbers)
            {
                if (Math.Abs(rr - avg) > 2 * sd)
                {
                    outliers.Add(rr);
                    continue;
                }
                cleaned.Add(rr);
            }
            return cleaned;
        }

        /// <summary>
        /// Unlike CleanUpRRv2, lengths are used as given, and a rejected beat is simply dropped
        /// without merging. Fewer than 3 intervals return an empty list.
        /// </summary>
        protected static List<HrvPoint> CleanUpRR(List<HrvPoint> intervals, BTRawData rawData)
        {
            double percentTolerance;
            percentTolerance = rawData.Type == "EW2" ? 0.50 : 0.35;
            // ─── 0. Trivial early-outs + gather extra signals ────────────────────────
            List<HrvPoint> retval = new List<HrvPoint>();
            List<HrvPoint> bootstrapBeats = new List<HrvPoint>();
            SortedSet<int> extraBeats = rawData.GetAdditions();
            SortedSet<int> noiseMarks = rawData.GetRemovals();

            if (intervals.Count < 3)                        // not enough for robust stats
            {
                return retval;
            }

            // ─── 4. Global average and robust local median ──────────────────────────
            double avg = intervals.Average(x => x.length);

            // ─── 5. Walk the list, accept or repair each RR ──────────────────────────
            for (int i = 0; i < intervals.Count; i++)
            {
                // The first four accepted beats are judged against the global average. A beat
                // rejected here does not end this stage.
                if (retval.Count < 4)      // bootstrap stage
                {
                    if (intervals[i].length > avg * (1.0 - percentTolerance) && intervals[i].length < avg * (1.0 + percentTolerance))
                    {
                        retval.Add(intervals[i]);
                        bootstrapBeats.Add(intervals[i]);
                    }
                }

                else                                       //  last 3 beats ⇒ more reliable
                {
                    IEnumerable<HrvPoint> subList = retval.Skip(Math.Max(0, retval.Count() - 3));
                    short min =subList.Min(x => x.length);
                    short max =subList.Max(x => x.length);
                    
                    // The window spans the last three accepted lengths. For 780, 800 and 850 with
                    // tolerance 0.35, lengths strictly between 507 and 1147.5 are kept.
                    if (intervals[i].length > min * (1.0 - percentTolerance) && intervals[i].length < max * (1.0 + percentTolerance))
                    {
                        retval.Add(intervals[i]);
                    }
                }
            }
            Helpers.Dump.DumpData<short>(intervals.Select(x => x.length));
            Helpers.Dump.DumpData<short>(retval.Select(x => x.length));
            return retval;
        }

    }
}
