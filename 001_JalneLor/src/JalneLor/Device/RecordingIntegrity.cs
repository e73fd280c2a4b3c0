/*
 * Measures how much of a recorded segment actually arrived. Check compares received seconds
 * (sample count at 1000 Hz) with the wall-clock span between recording start and end. It then
 * either counts gaps in the 0–255 packet counter or, when no packet numbers are present, sums long
 * runs of zero ECG samples. The resulting SegmentReport decides whether the segment is incomplete
 * or serious, and Describe joins the incomplete ones into a bulleted message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace JalneLor.Device
{
    /// <summary>
    /// Kontrola úplnosti záznamu — výpadky Bluetooth spojení (mezery v číslech paketů)
    /// a úseky vyplněné nulami.
    /// </summary>
    public static class RecordingIntegrity
    {
        public static string LabelFor(string type, int index, int count)
        {
            switch (type)
            {
                case "EW1": return "Hluboké dýchání";
                case "EW2": return "Valsalvův manévr";
                case "EW3": return "Ortostatický test";
                // For a multi-part ORT recording only the second part (index 1) is labelled
                // standing; every other part is labelled lying.
                case "ORT": return count > 1 ? $"Fáze {index + 1} ({(index == 1 ? "vestoje" : "vleže")})" : "Záznam";
                default: return count > 1 ? $"Část {index + 1}" : "Záznam";
            }
        }

        /// <summary>Jak moc chybí z jednoho segmentu.</summary>
        public class SegmentReport
        {
            public string Type { get; set; }
            public string Label { get; set; }
            public double ExpectedSec { get; set; }
            public double ReceivedSec { get; set; }
            public double MissingSec => Math.Max(0, ExpectedSec - ReceivedSec);
            /// <summary>
            /// With no expected duration, an empty segment counts as fully missing and any other
            /// segment as nothing missing.
            /// </summary>
            public double MissingFrac => ExpectedSec > 0 ? MissingSec / ExpectedSec : (IsEmpty ? 1 : 0);
            public int GapCount { get; set; }
            public double GapSec { get; set; }
            public double LongestGapSec { get; set; }
            public double ZeroFilledSec { get; set; }
            public bool IsEmpty { get; set; }

            /// <summary>
            /// Example: with 300 s expected, the missing threshold is max(2, 0.03 × 300) = 9 s, so
            /// 8 s missing alone does not flag the segment.
            /// </summary>
            public bool IsIncomplete => IsEmpty || MissingSec >= Math.Max(2, 0.03 * ExpectedSec) || GapSec >= 1 || ZeroFilledSec >= 1;
            /// <summary>
            /// Serious also covers recordings shorter than 4 s and those where gaps plus
            /// zero-filled time reach a fifth of the expected length.
            /// </summary>
            public bool IsSerious => IsEmpty || ReceivedSec < 4 || MissingFrac >= 0.20
                || (ExpectedSec > 0 && (GapSec + ZeroFilledSec) / ExpectedSec >= 0.20);

            public string Describe()
            {
                if (IsEmpty)
                    return $"{Label}: z přístroje nepřišla žádná data — záznam je prázdný (spojení bylo po celou dobu testu přerušené).";

                var sb = new StringBuilder();
                sb.Append($"{Label}: přijato {ReceivedSec:F0} s z {ExpectedSec:F0} s záznamu");
                if (MissingSec >= 1) sb.Append($", chybí {MissingSec:F0} s ({MissingFrac:P0})");
                sb.Append(" — výpadek Bluetooth spojení");
                if (GapCount > 0) sb.Append($" ({GapCount}× krátký výpadek, nejdelší {LongestGapSec:F1} s)");
                if (ZeroFilledSec >= 1) sb.Append($" ({ZeroFilledSec:F0} s signálu z hrudního pásu se ztratilo)");
                sb.Append('.');
                return sb.ToString();
            }
        }

        public const double SampleRate = 1000;

        public static SegmentReport Check(BTRawData raw, int index = 0, int count = 1)
        {
            int nEcg = raw?.DataECG?.Count ?? 0, nPpg = raw?.DataPPG?.Count ?? 0;
            int n = Math.Max(nEcg, nPpg);

            var rep = new SegmentReport
            {
                Type = raw?.Type,
                Label = LabelFor(raw?.Type, index, count),
                ReceivedSec = n / SampleRate,
                IsEmpty = n == 0
            };
            if (raw == null || n == 0) return rep;

            // Timestamps near DateTime.MinValue, or an end not after the start, mean there is no
            // usable span, so the received length becomes the expectation and MissingSec is zero.
            if (raw.RecStart > DateTime.MinValue.AddYears(1) && raw.RecEnd > raw.RecStart)
                rep.ExpectedSec = (raw.RecEnd - raw.RecStart).TotalSeconds;
            else
                rep.ExpectedSec = rep.ReceivedSec;

            // Packet numbers are taken from whichever stream has more samples; ties go to ECG.
            var packets = nEcg >= nPpg ? raw.PacketsECG : raw.PacketsPPG;
            if (packets != null && packets.Count > 1)
            {
                int prev = packets[0];
                for (int i = 1; i < packets.Count; i++)
                {
                    int cur = packets[i];
                    // The counter wraps after 255: going from 250 to 3 gives 255 − 250 + 3 = 8
                    // missed packets, which is 0.08 s.
                    int missed = cur > prev ? cur - prev - 1 : 255 - prev + cur;
                    if (missed > 0)
                    {
                        double gap = missed * 0.01;   // packet number je inkrementní o 10 ms
                        rep.GapCount++;
                        rep.GapSec += gap;
                        rep.LongestGapSec = Math.Max(rep.LongestGapSec, gap);
                    }
                    prev = cur;
                }
            }
            else if (nEcg > 0)
            {
                // Čísla paketů nepřišla — počítají se úseky nul delší než 300 vzorků.
                int run = 0, zeroed = 0;
                var d = raw.DataECG;
                for (int i = 0; i < d.Count; i++)
                {
                    if (d[i] == 0) run++;
                    else { if (run >= 300) zeroed += run; run = 0; }
                }
                // A zero run that lasts to the end of the data is counted too.
                if (run >= 300) zeroed += run;
                rep.ZeroFilledSec = zeroed / SampleRate;
            }
            return rep;
        }

        public static List<SegmentReport> Check(IList<BTRawData> segments)
        {
            var ret = new List<SegmentReport>();
            if (segments == null) return ret;
            // Index and count are passed so that multi-part recordings get numbered labels.
            for (int i = 0; i < segments.Count; i++)
                ret.Add(Check(segments[i], i, segments.Count));
            return ret;
        }

        /// <summary>
        /// Text pro verdikt. null, pokud jsou všechny segmenty v pořádku.
        /// </summary>
        public static string Describe(IEnumerable<SegmentReport> reports)
        {
            // A null list, or one with no incomplete segment, yields null rather than an empty
            // string.
            var problems = reports?.Where(x => x.IsIncomplete).ToList();
            if (problems == null || problems.Count == 0) return null;
            return string.Join("\n", problems.Select(x => "• " + x.Describe()));
        }
    }
}
