/*
 * Turns one parsed grip-force recording into a results object for either a strength test, split
 * into grip cycles, or an endurance hold. Both entry points copy hand, handle position, total
 * duration and the CRC failure share from the raw data, then slice ForceSamples by event
 * timestamps. Strength slicing pairs the i-th GripStart with the i-th GripEnd after sorting each
 * list by time. Endurance slicing uses the first EnduranceStart and first TestEnd event and hands
 * that window to the private slope, area and histogram helpers.
 */
using JalneLor.Device.DynProto;
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalneLor.Analysis
{
    /// <summary>
    /// One type serves both test kinds; each compute method fills only its own group, so the other
    /// group's numbers stay zero and its lists stay null.
    /// </summary>
    public class DynTestResults
    {
        public DYNType TestType { get; set; }
        public DynHand Hand { get; set; }
        public int HandlePositionMm { get; set; }
        public double TotalDurationSec { get; set; }
        public double CrcErrorRate { get; set; }

        // Strength-specific
        public List<DynStrengthCycle> Cycles { get; set; }
        public double MeanPeakForceKg { get; set; }
        public double MaxPeakForceKg { get; set; }
        public double CoefficientOfVariation { get; set; }

        // Endurance-specific
        public double MvcForceKg { get; set; }
        public List<double> MvcAttempts { get; set; }
        public double TargetForceKg { get; set; }
        public double TargetWindowPct { get; set; }
        public double EnduranceTimeSec { get; set; }
        public double TimeOnTargetPct { get; set; }
        public double ScoredTimeSec { get; set; }
        public List<double> EnduranceProfile { get; set; }
        public double FatigueIndex { get; set; }
        public double IntegratedWork { get; set; }
        public List<AmplitudeBin> AmplitudeDistribution { get; set; }
    }

    public class AmplitudeBin
    {
        public double BinCenter { get; set; }
        public int Count { get; set; }
    }

    public class DynStrengthCycle
    {
        public int CycleIndex { get; set; }                  // 1-based
        public double PeakForceKg { get; set; }
        public int TimeToPeakMs { get; set; }
        public double AverageForceKg { get; set; }
        public List<double> ForceTimeCurve { get; set; }
    }


    /// <summary>
    /// Static helpers that take a parsed DynRawData and produce a typed results object.
    /// </summary>
    public static class DynAnalysis
    {
        public static DynTestResults ComputeStrengthResults(DynRawData rawData, DynTestConfig config)
        {
            var results = new DynTestResults
            {
                TestType = DYNType.Strength,
                Hand = rawData.Hand ,
                HandlePositionMm = rawData.HandlePositionMm,
                TotalDurationSec = (rawData.EndTime - rawData.StartTime).TotalSeconds,
                CrcErrorRate = ComputeCrcErrorRate(rawData.ForceSamples),
                Cycles = new List<DynStrengthCycle>()
            };

            var gripStarts = rawData.Events.Where(e => e.Type == DynEventType.GripStart).OrderBy(e => e.TimeSeconds).ToList();
            var gripEnds = rawData.Events.Where(e => e.Type == DynEventType.GripEnd).OrderBy(e => e.TimeSeconds).ToList();

            // Starts and ends are paired purely by sorted position, so surplus events are ignored:
            // 3 GripStart and 2 GripEnd events give 2 cycles.
            int count = Math.Min(gripStarts.Count, gripEnds.Count);
            for (int i = 0; i < count; i++)
            {
                double start = gripStarts[i].TimeSeconds;
                double end = gripEnds[i].TimeSeconds;
                // The window is inclusive at both ends, so a sample stamped exactly on a boundary
                // is counted.
                var cycleSamples = rawData.ForceSamples.Where(s => s.TimeSeconds >= start && s.TimeSeconds <= end).ToList();

                // A cycle with no samples is skipped, but later cycles keep their i + 1 index, so
                // CycleIndex values can have gaps.
                if (cycleSamples.Count == 0)
                    continue;

                double peakForce = cycleSamples.Max(s => s.ForceKg);
                // The first sample reaching the maximum is used, so a flat peak reports the time
                // to its start; e.g. start 2.0 s and peak at 2.3456 s gives 345 ms, as the cast
                // truncates.
                var peakSample = cycleSamples.First(s => s.ForceKg == peakForce);
                int timeToPeakMs = (int)((peakSample.TimeSeconds - start) * 1000);
                double avgForce = cycleSamples.Average(s => s.ForceKg);
                var curve = cycleSamples.Select(s => s.ForceKg).ToList();

                results.Cycles.Add(new DynStrengthCycle
                {
                    CycleIndex = i + 1,
                    PeakForceKg = peakForce,
                    TimeToPeakMs = timeToPeakMs,
                    AverageForceKg = avgForce,
                    ForceTimeCurve = curve
                });
            }

            if (results.Cycles.Count > 0)
            {
                var peakForces = results.Cycles.Select(c => c.PeakForceKg).ToList();
                results.MeanPeakForceKg = peakForces.Average();
                results.MaxPeakForceKg = peakForces.Max();

                // With a single cycle or a zero mean the coefficient stays 0.
                if (peakForces.Count > 1 && results.MeanPeakForceKg > 0)
                {
                    // Population standard deviation (divides by the count), then expressed as a
                    // percentage of the mean; peaks 30 and 40 give mean 35, deviation 5 and CV of
                    // about 14.29.
                    double stdDev = Math.Sqrt(peakForces.Sum(p => Math.Pow(p - results.MeanPeakForceKg, 2)) / peakForces.Count);
                    results.CoefficientOfVariation = (stdDev / results.MeanPeakForceKg) * 100.0;
                }
            }

            return results;
        }

        /// <summary>
        /// MVC, target and scoring values are computed by the caller and only stored here; the
        /// attempt list is copied, so later changes to the caller's list do not show in the
        /// results.
        /// </summary>
        public static DynTestResults ComputeEnduranceResults(DynRawData rawData, double mvcKg, List<double> mvcAttempts, double targetForceKg, double targetWindowPct, double timeOnTargetPct, double scoredTimeSec)
        {
            var results = new DynTestResults
            {
                TestType = DYNType.Endurance,
                Hand = rawData.Hand,
                HandlePositionMm = rawData.HandlePositionMm,
                TotalDurationSec = (rawData.EndTime - rawData.StartTime).TotalSeconds,
                CrcErrorRate = ComputeCrcErrorRate(rawData.ForceSamples),
                MvcForceKg = mvcKg,
                MvcAttempts = new List<double>(mvcAttempts),
                TargetForceKg = targetForceKg,
                TargetWindowPct = targetWindowPct,
                TimeOnTargetPct = timeOnTargetPct,
                ScoredTimeSec = scoredTimeSec
            };

            var holdStart = rawData.Events.FirstOrDefault(e => e.Type == DynEventType.EnduranceStart);
            var testEnd = rawData.Events.FirstOrDefault(e => e.Type == DynEventType.TestEnd);

            if (holdStart != null && testEnd != null)
            {
                var holdSamples = rawData.ForceSamples
                    .Where(s => s.TimeSeconds >= holdStart.TimeSeconds && s.TimeSeconds <= testEnd.TimeSeconds)
                    .ToList();

                // Endurance time comes from the two event timestamps, not from the samples, so it
                // is set even when the window holds no samples and the profile is an empty list.
                results.EnduranceTimeSec = testEnd.TimeSeconds - holdStart.TimeSeconds;
                results.EnduranceProfile = holdSamples.Select(s => s.ForceKg).ToList();

                // Slope, work and histogram need at least two samples; with fewer they keep their
                // defaults of zero and null.
                if (holdSamples.Count >= 2)
                {
                    results.FatigueIndex = ComputeLinearSlope(holdSamples);
                    results.IntegratedWork = ComputeIntegratedWork(holdSamples);
                    results.AmplitudeDistribution = ComputeAmplitudeDistribution(holdSamples, 20);
                }
            }

            return results;
        }

        /// <summary>
        /// Returns a fraction from 0 to 1, not a percentage; null or empty input gives 0.
        /// </summary>
        private static double ComputeCrcErrorRate(List<DynForceSample> samples)
        {
            if (samples == null || samples.Count == 0)
                return 0.0;
            
            return (double)samples.Count(s => !s.CrcValid) / samples.Count;
        }

        /// <summary>
        /// Least-squares slope of force against time in kg per second, negative when force
        /// declines; e.g. (0 s, 10 kg) and (1 s, 8 kg) give numerator 2·8 − 1·18 = −2 over
        /// denominator 2·1 − 1 = 1, so −2.
        /// </summary>
        private static double ComputeLinearSlope(List<DynForceSample> samples)
        {
            if (samples.Count < 2)
                return 0.0;

            double n = samples.Count;
            double sumX = 0, sumY = 0, sumXY = 0, sumX2 = 0;

            foreach (var s in samples)
            {
                sumX += s.TimeSeconds;
                sumY += s.ForceKg;
                sumXY += s.TimeSeconds * s.ForceKg;
                sumX2 += s.TimeSeconds * s.TimeSeconds;
            }

            double denom = n * sumX2 - sumX * sumX;
            // The denominator is zero when every timestamp is equal, and 0 is returned instead of
            // dividing.
            if (Math.Abs(denom) < 1E-10)
                return 0.0;

            return (n * sumXY - sumX * sumY) / denom;
        }

        private static List<AmplitudeBin> ComputeAmplitudeDistribution(List<DynForceSample> samples, int binCount)
        {
            var values = samples.Select(s => s.ForceKg).ToList();
            var min = values.Min();
            var max = values.Max();
            var range = max - min;
            // A near-flat signal would make the bin width zero, so the range is forced to 1.0 and
            // all values land in the first bin.
            if (range < 0.01)
                range = 1.0;

            var width = range / binCount;
            var bins = new List<AmplitudeBin>();

            for (int i = 0; i < binCount; i++)
            {
                bins.Add(new AmplitudeBin { BinCenter = min + width * (i + 0.5), Count = 0 });
            }

            foreach (var val in values)
            {
                int idx = (int)((val - min) / width);
                // The maximum value maps to index binCount and is clamped into the last bin; e.g.
                // min 10, max 30, 20 bins give width 1, and 30 yields index 20, stored in bin 19.
                if (idx >= binCount) idx = binCount - 1;
                if (idx < 0) idx = 0;
                bins[idx].Count++;
            }

            return bins;
        }

        /// <summary>
        /// Trapezoidal area under force over time in kg·s; e.g. (0 s, 10 kg) then (0.5 s, 12 kg)
        /// adds 11 × 0.5 = 5.5.
        /// </summary>
        private static double ComputeIntegratedWork(List<DynForceSample> samples)
        {
            double work = 0.0;
            for (int i = 1; i < samples.Count; i++)
            {
                double dt = samples[i].TimeSeconds - samples[i - 1].TimeSeconds;
                double avgF = (samples[i].ForceKg + samples[i - 1].ForceKg) / 2.0;
                work += avgF * dt;
            }
            return work;
        }
    }
}
