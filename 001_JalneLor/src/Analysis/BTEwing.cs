/*
 * Computes autonomic test metrics for one heart-rate segment. Analyze picks a routine by the
 * segment label, and each routine cuts the beats into phases bounded by marker events in the raw
 * recording, then writes named results into OtherResults. Every marker position and blood-pressure
 * note is then copied onto the segment. The routines read marker codes 0 and 8 for EW1, 0 to 3 for
 * EW2 and 0 to 2 for EW3.
 */
using MathNet.Numerics.LinearAlgebra.Double;
using MathNet.Numerics.LinearAlgebra.Factorization;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion.Internal;
using JalneLor.Device;
using JalneLor.Model;
using JalneLor.DrawingTools;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;

namespace JalneLor.Analysis
{
    class BTEwing
    {
        internal static void Analyze(HrvSegment segment, BTRawData raw)
        {
            segment.OtherResults ??= new Dictionary<string, float>();
            segment.Other ??= new Dictionary<string, string>();
            // With fewer than five beats it returns right after creating the dictionaries, so no
            // metrics, markers or blood pressure notes are written.
            if (segment.HeartBeats == null || segment.HeartBeats.Count < 5) return;

            // An unrecognised label computes no metrics but still reaches the marker and blood
            // pressure copying below.
            switch (segment.Label)
            {
                case "EW1":
                    DeepBreathing(segment, raw);
                    break;
                case "EW2":
                    Valsava(segment, raw);
                    break;
                case "EW3":
                    OrtoStatic(segment, raw);
                    break;
            }

            foreach (HRVEvent m in raw.Events.Where(x => x.Type == HREventType.Marker))
            {
                // Key is m plus the marker code, so a code 2 marker at sample 6000 gives m2 =
                // 6000; TryAdd keeps only the first marker of each code.
                segment.OtherResults.TryAdd("m" + m.Code, m.SamplePos);
            }
            foreach (HRVEvent m in raw.Events.Where(x => x.Type == HREventType.BloodPressure))
            {
                // An event at sample position 0 is stored as BP1 and any other as BP2, so TryAdd
                // drops a third reading.
                segment.Other.TryAdd(m.SamplePos == 0 ? "BP1" : "BP2", m.Notes);
            }
        }


        ///
        /// EW-3
        /// 
        private static void OrtoStatic(HrvSegment s, BTRawData raw)
        {
            int t0 = 0;
            int t1 = raw.Events.FirstOrDefault(x => x.Type == HREventType.Marker && x.Code == 0).SamplePos;
            int t2 = raw.Events.FirstOrDefault(x => x.Type == HREventType.Marker && x.Code == 1).SamplePos;
            int t3 = raw.Events.FirstOrDefault(x => x.Type == HREventType.Marker && x.Code == 2).SamplePos;
            // Rest phase runs from the recording start to marker 0, and the standing phase from
            // marker 1 to marker 2.
            RRSegment start = RRSegment.Create(s, t0, t1);
            RRSegment stand = RRSegment.Create(s, t2, t3);
            // Takes the 15th and 30th standing beats, clamped to the last beat when fewer exist;
            // an empty standing phase uses default HeartBeat values.
            HeartBeat beat15 = stand.RR.Count > 0 ? stand.RR[Math.Min(14, stand.RR.Count - 1)] : new HeartBeat();
            HeartBeat beat30 = stand.RR.Count > 0 ? stand.RR[Math.Min(29, stand.RR.Count - 1)] : new HeartBeat();
            float hrrest = start.GetAverageHR();
            float rrrest = start.GetAverageRR();
            HeartBeat rrmin = start.GetMinByHR();
            HeartBeat rrmax = start.GetMaxByHR();
            HeartBeat hrmin = stand.GetMinByHR();
            HeartBeat hrmax = stand.GetMaxByHR();
            s.OtherResults.Add("30:15Ratio", ((float)(beat15.iHR / beat30.iHR)).EnsureNotNan<float>());
            s.OtherResults.Add("HRrest", hrrest);
            s.OtherResults.Add("HRmax", (float)hrmax.iHR);
            s.OtherResults.Add("HRmin", (float)hrmin.iHR);
            s.OtherResults.Add("HRmax/HRmin", ((float)(hrmax.iHR / hrmin.iHR)).EnsureNotNan<float>());
            s.OtherResults.Add("RRmax/RRmin", ((float)hrmin.Length / hrmax.Length).EnsureNotNan<float>());
            s.OtherResults.Add("HRmax-HRrest", (float)(hrmax.iHR - hrrest));
            s.OtherResults.Add("HRmax/HRrest", ((float)hrmax.iHR / hrrest).EnsureNotNan<float>());
            s.OtherResults.Add("HRmin/HRrest", ((float)hrmin.iHR / hrrest).EnsureNotNan<float>());
            s.OtherResults.Add("BPpre", 0);
            s.OtherResults.Add("BPpost", 0);
            // Difference of the beat lengths at minimum and maximum HR as a percentage of mean
            // rest RR: lengths 900 and 600 with rest RR 800 give 300 * 100 / 800 = 37.5.
            s.OtherResults.Add("BI", ((hrmin.Length - hrmax.Length) * 100 / rrrest).EnsureNotNan<float>());
            // These times are absolute positions, unlike the EW-2 times, which are measured from
            // marker 1.
            s.OtherResults.Add("tmax", hrmax.Position);
            s.OtherResults.Add("tmin", hrmin.Position);
        }


        ///
        /// EW-2
        /// 
        private static void Valsava(HrvSegment s, BTRawData raw)
        {
            int t0 = 0;
            int t1 = raw.Events.FirstOrDefault(x => x.Type == HREventType.Marker && x.Code == 0).SamplePos;
            int t2 = raw.Events.FirstOrDefault(x => x.Type == HREventType.Marker && x.Code == 1).SamplePos;
            int t3 = raw.Events.FirstOrDefault(x => x.Type == HREventType.Marker && x.Code == 2).SamplePos;
            int t4 = raw.Events.FirstOrDefault(x => x.Type == HREventType.Marker && x.Code == 3).SamplePos;
            // Effort runs from marker 1 to marker 2 and recovery from marker 2 to marker 3; HRrest
            // below is the recovery average, not the start-phase average.
            RRSegment start = RRSegment.Create(s, t0, t1);
            RRSegment effort = RRSegment.Create(s, t2, t3);
            RRSegment stop = RRSegment.Create(s, t3, t4);
            HeartBeat hrmax = effort.GetMaxByHR();
            HeartBeat hrmin = stop.GetMinByHR();
            float hr = stop.GetAverageHR();
            s.OtherResults.Add("VR", ((float)(hrmax.iHR / hrmin.iHR)).EnsureNotNan<float>());
            s.OtherResults.Add("tstart", t2);
            // Times count from the effort start: with marker 1 at sample 10000 and the max-HR beat
            // at 14000, tmax is 4000.
            s.OtherResults.Add("tmax", hrmax.Position - t2);
            s.OtherResults.Add("tmin", hrmin.Position - t2);
            s.OtherResults.Add("HRrest", hr);
            s.OtherResults.Add("HRmax", (float)hrmax.iHR);
            s.OtherResults.Add("HRmin", (float)hrmin.iHR);
            s.OtherResults.Add("HRmax/HRrest", ((float)hrmax.iHR / hr).EnsureNotNan<float>());
            s.OtherResults.Add("HRmax-HRrest", ((float)(hrmax.iHR - hr)).EnsureNotNan<float>());
            s.OtherResults.Add("HRmin/HRrest", ((float)hrmin.iHR / hr).EnsureNotNan<float>());
        }

        ///
        /// EW-1
        private static void DeepBreathing(HrvSegment s, BTRawData raw)
        {
            int t0 = 0;
            int t1 = raw.Events.FirstOrDefault(x => x.Type == HREventType.Marker && x.Code == 0).SamplePos;
            int t2 = raw.Events.FirstOrDefault(x => x.Type == HREventType.Marker && x.Code == 8).SamplePos;
            // Baseline runs from the start to marker 0, and the deep breathing phase from marker 0
            // to marker 8.
            RRSegment start = RRSegment.Create(s, t0, t1);
            RRSegment deep = RRSegment.Create(s, t1, t2);
            s.OtherResults.Add("HRrest", start.GetAverageHR());
            s.OtherResults.Add("MV", deep.GetAverageRR());
            s.OtherResults.Add("SD", deep.GetSDRR());
            s.OtherResults.Add("MSSD", deep.GetMSSD());
            // Coefficient of variation in percent: SD 50 over mean RR 1000 gives 5.
            s.OtherResults.Add("CVr-r", (deep.GetSDRR() / deep.GetAverageRR()).EnsureNotNan<float>() * 100);
            float hrmax = deep.GetMaxHR();
            float hrmin = deep.GetMinHR();
            s.OtherResults.Add("I-E", hrmax - hrmin);
            s.OtherResults.Add("I/E", (hrmax / hrmin).EnsureNotNan<float>());
            s.OtherResults.Add("HRmax", hrmax.EnsureNotNan<float>());
            s.OtherResults.Add("HRmin", hrmin.EnsureNotNan<float>());

        }
    }
}
