/*
 * Turns a recorded stream into heart-rate-variability and pulse-wave results. BTHrvTest builds one
 * HrvSegment per stream. It uses the stream's ECG analysis when one exists; otherwise it takes
 * detected intervals and passes them through cleanup and outlier removal. Each segment then gets
 * time-domain values, spectral values when at least six beats remain, and an anomaly flag.
 * BTPPGStream finds pulse troughs in a filtered PPG signal, scanning partitions in parallel.
 * BTPpgTest takes a representative pulse from those intervals, resamples it with splines and
 * derives the A-to-C delay, an age estimate and a stiffness value from its derivatives.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using OxyPlot.Series;
using System.Numerics;
using System.Text.Json;
using MathNet.Numerics.Statistics;
using MathNet.Numerics.IntegralTransforms;
using JalneLor.Analysis.Ecg;
using JalneLor.Device;

namespace JalneLor.Analysis
{
    /// <summary>
    /// Holds the HRV results, which are assigned only inside the Create factories below.
    /// </summary>
    internal class BTHrvTest : BTTest
    {
        private HRVResults results;

        public HRVResults Results => results;

        /// <summary>
        /// When AnalyzeEcg yields a result, the beats are its Good beats with lengths rounded to
        /// short, or an empty list when the verdict is Unusable. Otherwise quality is null and the
        /// beats come from GetIntervals passed through CleanUpRRv2 and CleanOutliers. A null
        /// quality therefore marks the interval fallback path, and Create relies on that.
        /// </summary>
        private static async Task<(List<HrvPoint> Beats, EcgQuality? Quality)> GetNN(BTStream bs)
        {
            EcgAnalysisResult? ecgResult = await bs.AnalyzeEcg();
            if (ecgResult != null)
            {
                List<HrvPoint> beats = ecgResult.Quality.Verdict == EcgVerdict.Unusable
                    ? new List<HrvPoint>()
                    : ecgResult.Good.Select(k => new HrvPoint(k.Pos, (short)Math.Round(k.Len))).ToList();
                return (beats, ecgResult.Quality);
            }

            var rr = CleanUpRRv2(await bs.GetIntervals(), bs.RawData);
            rr = CleanOutliers(rr);
            return (rr, null);
        }

        internal static async Task<BTHrvTest> Create(BTStream bs, string? note = null)
        {
            var (beats, quality) = await GetNN(bs);
            // The six-beat minimum applies only on the fallback path. An ECG result with few or no
            // good beats still yields a segment, and only the spectral step below is skipped.
            if (quality == null && beats.Count < 6)
            {
                throw new Exception($"Nedostatečný počet detekovaných intervalů: {beats.Count}");
            }

            // On the fallback path AnomalyDetected stays null because there is no verdict to
            // derive it from. With a quality it is true for any verdict other than Ok.
            BTHrvTest ret = new BTHrvTest()
            {
                results = new HRVResults()
                {
                    Segments = new List<HrvSegment>()
                    {
                        new HrvSegment() { EBC = bs.EBC, Quality = quality, AnomalyDetected = quality != null ? quality.Verdict != EcgVerdict.Ok : null }
                    }
                }
            };

            // A note of the form "-IMPORT <path>" replaces the beats with intervals read from a
            // JSON integer array in that file. Positions are running sums, so intervals 800, 820
            // give points (0, 800) and (800, 820). Exceptions from reading the file, a missing
            // path token or invalid JSON happen before Clear and are swallowed, which leaves the
            // detected beats in place.
            if (note != null && note.StartsWith("-IMPORT"))
            {
                try
                {
                    var rrPlain = JsonSerializer.Deserialize<List<int>>(File.ReadAllText(note.Split(" ")[1]));
                    beats.Clear();
                    int i = 0;
                    foreach (var t in rrPlain)
                    {
                        beats.Add(new HrvPoint(i, (short)t));
                        i += t;
                    }
                }
                catch
                {
                }
            }

            // This runs even when beats is empty, as after an Unusable verdict; only the spectral
            // analysis below needs at least six beats.
            ret.Results.Segments[0].CalulateTimeDomain(beats);

            if (beats.Count >= 6)
            {
                await ret.Results.Segments[0].CalculateSpectralDomain();
            }

            return ret;
        }

        /// <summary>
        /// Builds one segment per stream in RecStart order, so the segments follow the recordings
        /// in time. Unlike the single-stream overload, the fallback path throws when more than 600
        /// intervals are detected or fewer than six survive CleanUpRRv2. Any such throw aborts the
        /// whole batch. Each segment also gets a label and, without ECG quality, a suspicious-HR
        /// check.
        /// </summary>
        internal static async Task<BTHrvTest> Create(List<BTStream> streams, string? note = null)
        {
            BTHrvTest ret = new BTHrvTest()
            {
                results = new HRVResults()
                {
                    Segments = new List<HrvSegment>()
                }
            };

            foreach (var bs in streams.OrderBy(x => x.RawData.RecStart))
            {
                EcgAnalysisResult? ecgResult = await bs.AnalyzeEcg();
                List<HrvPoint> filtered;
                EcgQuality? quality;
                // detectedCount holds the beat count before filtering; it feeds
                // DetectSuspiciousHR, which runs only on the fallback path.
                int detectedCount;
                if (ecgResult != null)
                {
                    filtered = ecgResult.Quality.Verdict == EcgVerdict.Unusable
                        ? new List<HrvPoint>()
                        : ecgResult.Good.Select(k => new HrvPoint(k.Pos, (short)Math.Round(k.Len))).ToList();
                    quality = ecgResult.Quality;
                    detectedCount = ecgResult.Beats.Length;
                }
                else
                {
                    var intervals = await bs.GetIntervals();
                    if (intervals.Count > 600)
                    {
                        throw new Exception($"Nenormální počet detekovaných intervalů: {intervals.Count}");
                    }

                    filtered = CleanUpRRv2(intervals, bs.RawData);
                    // The minimum is checked before CleanOutliers, so fewer than six intervals may
                    // remain afterwards; in that case the count check below skips the spectral
                    // step.
                    if (filtered.Count < 6)
                    {
                        throw new Exception($"Nedostatečný počet detekovaných intervalů: {filtered.Count}");
                    }

                    filtered = CleanOutliers(filtered);
                    quality = null;
                    detectedCount = intervals.Count;
                }

                HrvSegment segment = new HrvSegment()
                {
                    EBC = bs.EBC,
                    Label = bs.RawData.Type,
                    Quality = quality,
                };

                segment.CalulateTimeDomain(filtered);

                if (filtered.Count >= 6)
                {
                    await segment.CalculateSpectralDomain();
                }

                // The ECG verdict decides the anomaly flag when present; otherwise
                // DetectSuspiciousHR compares the raw and filtered interval counts.
                if (quality != null)
                {
                    segment.AnomalyDetected = quality.Verdict != EcgVerdict.Ok;
                }
                else
                {
                    segment.DetectSuspiciousHR(detectedCount, filtered.Count);
                }

                // Segments whose raw data type starts with "EW" get an additional BTEwing analysis
                // of the raw data.
                if (segment.Label.StartsWith("EW"))
                {
                    BTEwing.Analyze(segment, bs.RawData);
                }

                ret.results.Segments.Add(segment);
            }

            return ret;
        }

        /// <summary>
        /// Pairs each beat length with the next, so lengths 800, 820, 810 give points (800, 820)
        /// and (820, 810). minX and maxX cover beats 1 to n-1 only, which are the points' Y values.
        /// With fewer than two beats the array is empty and the bounds stay at double.MaxValue and
        /// double.MinValue.
        /// </summary>
        internal static (ScatterPoint[] points, double minX, double maxX) GetPoincarePlot(HrvSegment r)
        {
            ScatterPoint[] points = new ScatterPoint[Math.Max(0, r.HeartBeats.Count - 1)];
            double minX = double.MaxValue;
            double maxX = double.MinValue;
            for (int i = 1; i < r.HeartBeats.Count; i++)
            {
                minX = Math.Min(minX, r.HeartBeats[i].Length);
                maxX = Math.Max(maxX, r.HeartBeats[i].Length);
                points[i - 1] = new ScatterPoint(r.HeartBeats[i - 1].Length, r.HeartBeats[i].Length);
            }

            return (points, minX, maxX);
        }

        /// <summary>
        /// Splits the spectrum into LF bins 4 to 10 and HF bins 10 to 25, each plotted at i / 64.
        /// LF therefore spans 0.0625 to 0.15625 and HF spans 0.15625 to 0.390625. Bin 10 appears in
        /// both, so the two curves meet. Spectrum must hold at least 26 values.
        /// </summary>
        internal static (List<OxyPlot.DataPoint>, List<OxyPlot.DataPoint>) GetPsdPlot(HrvSegment s)
        {
            var lf = new List<OxyPlot.DataPoint>();
            var hf = new List<OxyPlot.DataPoint>();
            for (int i = 4; i <= 10; i++)
            {
                lf.Add(new OxyPlot.DataPoint(i / 64.0, s.Spectrum[i]));
            }

            for (int i = 10; i <= 25; i++)
            {
                hf.Add(new OxyPlot.DataPoint(i / 64.0, s.Spectrum[i]));
            }

            return (lf, hf);
        }
    }

    /// <summary>
    /// One beat interval. position orders the beats and, on the PPG path, indexes into the stream's
    /// Data, so GetPulses reads Data from position up to position + length.
    /// </summary>
    public struct HrvPoint
    {
        public int position;
        public short length; // ms

        public HrvPoint(int position, short length)
        {
            this.position = position;
            this.length = length;
        }
    }

    /// <summary>
    /// Detects pulse troughs in a filtered PPG signal and reports the spacing between successive
    /// troughs as intervals.
    /// </summary>
    internal class BTPPGStream : BTStream
    {
        /// <summary>
        /// Window sizes and the partition length are in samples. SmallWindowSize also serves as the
        /// minimum spacing between accepted troughs.
        /// </summary>
        const int BigWindowSize = 4000;
        const int SmallWindowSize = 200;
        const int PatritionSize = 16384;

        /// <summary>
        /// 7.5% of the recording at each end is skipped; for example, 100000 samples leave 7500 to
        /// 92500 for detection.
        /// </summary>
        const double IgnoreLeadTrailPercent = 0.075;
        const double PeakAcceptThreshold = 0.35;

        public BTPPGStream(BTRawData rawData) : base(rawData)
        {
        }

        /// <summary>
        /// Splits the stream into partitions of 16384 samples, scans them in parallel with at most
        /// 8 at once, and sorts the unordered bag by position. For 100000 samples that is 100000 /
        /// 16384 + 1 = 7 partitions. Each partition starts with no previous trough, so an interval
        /// spanning a partition boundary is not reported.
        /// </summary>
        public override async Task<List<HrvPoint>> GetIntervals()
        {
            ConcurrentBag<HrvPoint> hrvBag = new ConcurrentBag<HrvPoint>();


            await Task.Run(() =>
            {
                int patritions = Length / PatritionSize + 1;

                Parallel.For(0, patritions, new ParallelOptions { MaxDegreeOfParallelism = 8 }, i =>
                {
                    GetIntervalsPPG(i, hrvBag);
                });

                return;
            }
            );

            return hrvBag.OrderBy(x => x.position).ToList();

        }

        /// <summary>
        /// A sample counts as a trough when all four tests hold: it is the minimum of the
        /// 200-sample window centred on it, the next sample is higher, it lies below the
        /// 35th-percentile value of a 4000-sample window, and more than 200 samples have passed
        /// since the previous trough.
        /// </summary>
        private void GetIntervalsPPG(int patrition, ConcurrentBag<HrvPoint> hrvBag)
        {
            int from = patrition * PatritionSize;
            int to = from + PatritionSize;

            int ignoreLen = (int)(Length * IgnoreLeadTrailPercent);

            int fromActual = Math.Max(ignoreLen, from);
            int toActual = Math.Min(Math.Min(Length, to), Length - ignoreLen);

            Span<double> part = null;

            double bigMax = double.MinValue;
            double bigMin = double.MaxValue;
            double bigAvg = 0.0;
            double bigTrh = 0;
            int lastPeak = -1000;

            double[] bigTemp = new double[BigWindowSize];

            for (int i = fromActual; i < toActual; i++)
            {
                // The percentile threshold is refreshed on the first sample and at every index
                // divisible by 256. Sorting 4000 values therefore happens once per 256 samples
                // rather than for every sample. After sorting, bigTemp[1400] is the threshold.
                if (part == null || i % 256 == 0)
                {
                    part = new Span<double>(Data, i - BigWindowSize / 2, BigWindowSize);
                    int qq = 0;
                    foreach (var d in part)
                    {
                        bigMax = Math.Max(bigMax, d);
                        bigMin = Math.Min(bigMin, d);
                        bigAvg += d;
                        bigTemp[qq++] = d;
                    }
                    bigAvg /= BigWindowSize;
                    Array.Sort(bigTemp);
                    bigTrh = bigTemp[BigWindowSize * 35 / 100];
                }

                double smallMax = double.MinValue;
                double smallMin = double.MaxValue;

                part = new Span<double>(Data, i - SmallWindowSize / 2, SmallWindowSize);
                foreach (var d in part)
                {
                    smallMax = Math.Max(smallMax, d);
                    smallMin = Math.Min(smallMin, d);
                }

                double current = Data[i];
                double next = Data[i + 1];

                if (current == smallMin && next > current && current < bigTrh && i - lastPeak > SmallWindowSize)
                {
                    // On a flat bottom the walk goes back to the first equal sample, and the
                    // trough is placed midway. For example, equal values at 500 to 504 with i =
                    // 504 give calccenter 502.
                    int actual = i;
                    while (Data[actual] == Data[actual - 1])
                    {
                        actual--;
                    }

                    int calccenter = (actual + i) / 2;

                    // lastPeak starts at -1000, so the first trough of a partition only sets the
                    // anchor. The interval length is measured from this sample i back to the
                    // previous centre.
                    if (lastPeak > 0)
                    {
                        hrvBag.Add(new HrvPoint(calccenter, (short)(i - lastPeak)));
                    }

                    lastPeak = calccenter;
                }
            }
        }

        /// <summary>
        /// Copies the PPG packets with gap interpolation, then band-pass filters between 0.5 and
        /// 40. GetIntervals depends on both steps having run.
        /// </summary>
        internal static async Task<BTStream> CreateSingle(BTRawData rawData)
        {
            BTPPGStream ppg = new BTPPGStream(rawData);
            await ppg.CopyDataInterpolated(rawData.DataPPG, rawData.PacketsPPG);
            await ppg.FilterDataAsync(0.5, 40);
            return ppg;
        }

        /// <summary>
        /// Converts the recordings one after another, keeping the input order.
        /// </summary>
        internal static async Task<List<BTStream>> CreateMultiple(List<BTRawData> rawData)
        {
            List<BTStream> ret = new List<BTStream>();
            foreach (var d in rawData)
            {
                ret.Add(await CreateSingle(d));
            }

            return ret;
        }
    }

    internal class BTPpgTest : BTTest
    {
        public PPGResults results;
        public PPGResults Results => results;

        /// <summary>
        /// Returns null when fewer than three cleaned intervals remain. The chosen pulse is the
        /// middle element of GetPulses, which is the median by height among pulses of mid-range
        /// length. That list holds 2 * (count / 3) items, so with three or more intervals the index
        /// is always valid.
        /// </summary>
        internal static async Task<BTPpgTest?> Create(BTPPGStream data, Session? session)
        {
            var filtered = CleanUpRRv2(await data.GetIntervals(), data.RawData);
            if (filtered == null || filtered.Count < 3)
            {
                return null;
            }

            var pulses = GetPulses(data, filtered);

            var meanPulse = pulses[pulses.Count / 2];

            return new BTPpgTest()
            {
                results = GetResults(meanPulse, data, session)
            };
        }

        /// <summary>
        /// Passes the pulse, lifted by |min|, through an Akima spline and resamples it at length /
        /// 20 evenly spaced points; for example, 800 samples give 40 points, 20 apart. A natural
        /// spline through those points yields first and second derivatives. A is placed near the
        /// first maximum. C is placed near a later maximum or, failing that, at the
        /// second-derivative crossing with the largest first derivative. dT = C - A then feeds the
        /// age and stiffness estimates.
        /// </summary>
        private static PPGResults GetResults(PPGPulse pulse, BTPPGStream data, Session? session)
        {
            int META_INTERPOLATION_POINTS = pulse.length / 20;

            PPGResults ret = new PPGResults();
            double[] x = new double[pulse.length];
            double[] y = new double[pulse.length];

            for (int i = 0; i < pulse.length; i++)
            {
                x[i] = i;
                // Adding |pulse.min| moves a pulse with a negative minimum up to start at zero; a
                // positive minimum is added as well.
                y[i] = data.Data[pulse.position + i] + Math.Abs(pulse.min);
            }

            var spline = MathNet.Numerics.Interpolation.CubicSpline.InterpolateAkimaSorted(x, y);
            double[] metaIntPointsX = new double[META_INTERPOLATION_POINTS];
            double[] metaIntPointsY = new double[META_INTERPOLATION_POINTS];
            double metaIntInterval = (double)pulse.length / META_INTERPOLATION_POINTS;
            for (int i = 0; i < META_INTERPOLATION_POINTS; i++)
            {
                metaIntPointsX[i] = i * metaIntInterval;
                metaIntPointsY[i] = spline.Interpolate(metaIntPointsX[i]);
            }

            var metaSpline = MathNet.Numerics.Interpolation.CubicSpline.InterpolateNatural(metaIntPointsX, metaIntPointsY);
            double[] metaIntPointsXder1 = new double[META_INTERPOLATION_POINTS];
            double[] metaIntPointsXder2 = new double[META_INTERPOLATION_POINTS];

            for (int i = 0; i < META_INTERPOLATION_POINTS; i++)
            {
                metaIntPointsXder1[i] = metaSpline.Differentiate(metaIntPointsX[i]);
                metaIntPointsXder2[i] = metaSpline.Differentiate2(metaIntPointsX[i]);
            }

            ret.MeanPulseX = metaIntPointsX.Select(x => (float)x).ToList();
            ret.MeanPulseY = metaIntPointsY.Select(x => (float)x).ToList();
            ret.MeanPulseDer1 = metaIntPointsXder1.Select(x => (float)x).ToList();
            ret.MeanPulseDer2 = metaIntPointsXder2.Select(x => (float)x).ToList();

            // interpolate accelerogram
            var aSpline = MathNet.Numerics.Interpolation.CubicSpline.InterpolateNatural(metaIntPointsX, metaIntPointsXder1);

            // interpolate jerkogram
            var jSpline = MathNet.Numerics.Interpolation.CubicSpline.InterpolateNatural(metaIntPointsX, metaIntPointsXder2);

            // determine points A
            ret.A = metaIntPointsX[0];
            // A and C default to the first and last resampled positions and keep them when no
            // maximum is found.
            ret.C = metaIntPointsX[metaIntPointsX.Length - 1];
            for (int i = 1; i < META_INTERPOLATION_POINTS; i++)
            {
                // Only the first positive-to-negative change of the first derivative is handled,
                // because every branch below ends in break.
                if (metaIntPointsXder1[i] < 0 && metaIntPointsXder1[i - 1] > 0)
                {
                    // search null crossing from positive to negative of jerkogram
                    for (double j = metaIntPointsX[i - 1]; j < metaIntPointsX[i]; j++)
                    {
                        // Steps in whole units between the two resampled positions and takes the
                        // first sign change of the spline through the first derivative.
                        if (aSpline.Interpolate(j - 1) > 0 && aSpline.Interpolate(j) < 0)
                        {
                            ret.A = j - 0.5; // -0.5 ensures that we don't go to negative points
                            break;
                        }
                    }

                    // check whether exists peak inside window
                    bool stop = false;
                    // Later maxima, up to 80% of the points, that lie more than 110 units after A
                    // set C. The loop does not stop at the first one, so the last such maximum
                    // wins, and any hit skips the probability map.
                    for (int j = i + 1; j < (int)(META_INTERPOLATION_POINTS * 0.8); j++)
                    {
                        if (metaIntPointsXder1[j] < 0 && metaIntPointsXder1[j - 1] > 0) // peak detected
                        {
                            if (metaIntPointsX[j] - ret.A > 110) // do not want to duplicate detected peak
                            {
                                stop = true;
                                int newPos = j;

                                // search null crossing from positive to negative of jerkogram
                                for (double k = metaIntPointsX[newPos - 1]; k < metaIntPointsX[newPos]; k++)
                                {
                                    if (aSpline.Interpolate(k - 1) > 0 && aSpline.Interpolate(k) < 0)
                                    {
                                        ret.C = k - 0.5; // -0.5 ensures that we don't go to negative points
                                        break;
                                    }
                                }
                            }
                        }
                    }

                    if (stop)
                    {
                        break;
                    }

                    // Without a distant maximum, C comes from downward zero crossings of the
                    // second derivative more than 90 units after A. Each crossing is recorded with
                    // the first-derivative value at that point.
                    List<(double second, double time)> probabilityMap = new List<(double second, double time)>();

                    // check if peak C exists, search local minima of probability map approach
                    for (int j = i; j < (int)(META_INTERPOLATION_POINTS * 0.8); j++)
                    {
                        if (metaIntPointsXder2[j] < 0 && metaIntPointsXder2[j - 1] > 0)
                        {
                            if (metaIntPointsX[j] - ret.A > 90) // do not want to duplicate detected peak
                            {
                                // search null crossing from positive to negative of jerkogram
                                for (double k = metaIntPointsX[j - 1]; k < metaIntPointsX[j]; k++)
                                {
                                    if (jSpline.Interpolate(k - 1) > 0 && jSpline.Interpolate(k) < 0)
                                    {
                                        probabilityMap.Add((aSpline.Interpolate(k), k - 0.5));
                                        break;
                                    }
                                }
                            }
                        }
                    }

                    if (probabilityMap.Count > 0)
                    {
                        // The crossing with the largest first derivative is chosen. Since 0.5 was
                        // already subtracted when recording, C ends 1 below the crossing step: k =
                        // 250 gives C = 249.
                        var maybeClosest = probabilityMap.MaxBy(x => x.second);
                        ret.C = maybeClosest.time - 0.5;
                    }

                    break;
                }
            }

            ret.dT = ret.C - ret.A;

            // A dT outside the open range 90 to 400 is reset to 0, and ArtAge and SI are left
            // unset. Inside the range, the age comes from an Akima spline through the five table
            // points; dT 147 gives 60 and dT 270 gives 45. The clamp only lifts values between 90
            // and 100 up to 100.
            if (ret.dT > 90 && ret.dT < 400)
            {
                // https://www.researchgate.net/publication/309598416_Age_estimation_of_vascular_system_Prospective_non-invasive_methods_A_review
                // https://bmcgeriatr.biomedcentral.com/articles/10.1186/1471-2318-10-49

                var artAge = MathNet.Numerics.Interpolation.CubicSpline.InterpolateAkimaSorted(new[] { 110d, 147d, 270d, 346d, 500d }, new[] { 70d, 60d, 45d, 29d, 18d });
                ret.ArtAge = artAge.Interpolate(Math.Min(Math.Max(ret.dT, 100), 500));

                // https://www.tandfonline.com/doi/full/10.1080/20002297.2020.1768568
                if (session?.Vyska is > 0)
                {
                    // Vyska is divided by 100 and dT by 1000 before dividing; for example, Vyska
                    // 180 and dT 200 give 1.8 / 0.2 = 9.
                    ret.SI = session.Vyska.Value / 100.0 / (ret.dT / 1000); // in m/s
                }
            }
            else
            {
                ret.dT = 0;
            }

            return ret;
        }

        /// <summary>
        /// For each interval, measures min, max, mean and height over Data from position up to
        /// position + length. It then skips the lg shortest pulses, keeps the next 2 * lg and
        /// orders those by height. With 10 intervals lg is 3, so the 4th to 9th shortest remain and
        /// only the single longest is dropped.
        /// </summary>
        private static List<PPGPulse> GetPulses(BTPPGStream data, List<HrvPoint> filtered)
        {
            List<PPGPulse> pulses = new List<PPGPulse>();
            int lg = filtered.Count / 3;
            foreach (var v in filtered)
            {
                PPGPulse pulse = new PPGPulse()
                {
                    position = v.position,
                    length = v.length,
                    min = double.MaxValue,
                    max = double.MinValue,
                    avg = 0,
                };

                for (int i = pulse.position; i < (pulse.position + pulse.length); i++)
                {
                    pulse.avg += data.Data[i];
                    pulse.min = Math.Min(pulse.min, data.Data[i]);
                    pulse.max = Math.Max(pulse.max, data.Data[i]);
                }

                pulse.avg /= pulse.length;
                pulse.height = pulse.max - pulse.min;
                pulses.Add(pulse);
            }

            return pulses.OrderBy(x => x.length).Skip(lg).Take(lg * 2).OrderBy(x => x.height).ToList();
        }
    }
}
