/*
 * Stores the analysis results for one HRV segment: its beats, time-domain and spectral figures, an
 * optional ECG quality verdict and a heat map. CalulateTimeDomain fills the time-domain figures
 * from filtered points, CalculateSpectralDomain passes the segment to BTHrvSpectral, and
 * DetectSuspiciousHR sets AnomalyDetected, which Suffix turns into a marker. The heat map is kept
 * as Base64 text in HeatMapEncoded with its size in HeatMapInfo, so SetHeatMap must run before
 * GetHeatMap can rebuild the array.
 */
using JalneLor.Analysis.Ecg;
using JalneLor.DrawingTools;
using System;
using System.Buffers.Text;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using static System.Windows.Forms.VisualStyles.VisualStyleElement;

namespace JalneLor.Analysis
{
    public class HrvSegment
    {
        public HrvSegment()
        {

        }

        /// <summary>
        /// Null until DetectSuspiciousHR runs; Suffix treats null as no anomaly.
        /// </summary>
        public bool? AnomalyDetected { get; set; }
        /// <summary>
        /// Výsledek kontroly kvality EKG pro tento segment; null, pokud se kvalita nevypočítala.
        /// </summary>
        public EcgQuality? Quality { get; set; }

        public string Label { get; set; }

        public int StartedAt { get; set; }
        public List<HeartBeat>? HeartBeats { get; set; }
        public Dictionary<string, float>? OtherResults { get; set; }
        public Dictionary<string, string>? Other { get; set; }


        public double HR { get; set; }
        public double SDNN { get; set; }
        public double SDSD { get; set; }
        public double RMSSD { get; set; }
        public double MSSD { get; set; }
        public double NN50 { get; set; }
        public double NN20 { get; set; }
        public double EBC { get; set; }
        public double TotalPower { get; set; }
        public List<double>? Spectrum { get; set; }
        public double LF { get; set; }
        public double HF { get; set; }
        public double VLF { get; set; }
        public double ThreasholdLFHF { get; set; }


        /// <summary>
        /// Returns 0 instead of dividing when HF is zero.
        /// </summary>
        internal double Ratio_LF_HF => HF != 0 ? LF / HF : 0;

        public HeatMapSettings? HeatMapInfo { get; set; }


        public string? HeatMapEncoded { get; set; }

        internal int EvaluateTimeDomain()
        {
            return 0;
        }

        internal string EvaluateTimeDomainAsText()
        {
            return EvaluateTimeDomain() switch
            {
                1 => "vynikající",
                -1 => "zhoršené",
                _ => "v normě",
            };
        }

        /// <summary>
        /// Each 8 bytes of the decoded text become one double in the machine's byte order, then
        /// BlockCopy lays them into a [Width, Height] array in row-major order; HeatMapInfo must
        /// already be set, as SetHeatMap does.
        /// </summary>
        public double[,]? GetHeatMap()
        {
            if (this.HeatMapEncoded is null) return null;
            var bytes = Convert.FromBase64String(HeatMapEncoded);
            double[] heatMap = Enumerable.Range(0, bytes.Length / 8)
                                 .Select(offset => BitConverter.ToDouble(bytes, offset * 8))
                                 .ToArray();

            double[,] result = new double[HeatMapInfo.Width, HeatMapInfo.Height];
            Buffer.BlockCopy(heatMap, 0, result, 0, HeatMapInfo.Width * HeatMapInfo.Height * sizeof(double));
            return result;
        }

        /// <summary>
        /// Cast&lt;double&gt; walks the 2D array row by row, the same order BlockCopy fills in
        /// GetHeatMap, so the two round-trip; a 2×3 array becomes 6 doubles, 48 bytes.
        /// </summary>
        public void SetHeatMap(double[,] data)
        {
            HeatMapInfo = new HeatMapSettings() { Width = data.GetLength(0), Height = data.GetLength(1) };

            var arr = data.Cast<double>().SelectMany(value => BitConverter.GetBytes(value)).ToArray();

            HeatMapEncoded = Convert.ToBase64String(arr);
        }

        internal async Task CalculateSpectralDomain()
        {
            await BTHrvSpectral.CreateSpectralData(this);

        }

        internal void CalulateTimeDomain(List<HrvPoint> filtered)
        {
            // With fewer than two points no neighbour difference exists, so every time-domain
            // figure is zeroed while the beats are still kept.
            if (filtered.Count < 2)
            {
                this.HeartBeats = filtered.Select(x => new HeartBeat() { Length = x.length, Position = x.position }).ToList();
                this.HR = this.NN20 = this.NN50 = this.RMSSD = this.MSSD = this.SDNN = this.SDSD = 0;
                return;
            }
            HRTimeDomain timeData = new HRTimeDomain(filtered.Select(x => new HeartBeat() { Length = x.length, Position = x.position }).ToList());
            this.HR = timeData.GetHR().EnsureNotNan();
            this.NN20 = timeData.GetNN20().EnsureNotNan();
            this.NN50 = timeData.GetNN50().EnsureNotNan();
            this.RMSSD = timeData.GetRMSSD().EnsureNotNan();
            this.MSSD = timeData.GetMSSD().EnsureNotNan();
            this.SDNN = timeData.GetSDNN().EnsureNotNan();
            this.SDSD = timeData.GetSDSD().EnsureNotNan();
            this.HeartBeats = timeData.HeartBeats;
        }

        /// <summary>
        /// Flags an anomaly when fewer than 85 % of the input beats survive filtering: 100 in and
        /// 80 out gives 0.8, so true. With inCnt 0 the ratio is NaN or infinity, and the flag ends
        /// up false.
        /// </summary>
        internal void DetectSuspiciousHR(int inCnt, int outCnt)
        {
            var ratio = (double)outCnt / (double)inCnt;
            if (ratio < 0.85)
            {
                this.AnomalyDetected = true;
            }
            else
            {
                this.AnomalyDetected = false;
            }
        }

        internal object Suffix()
        {
            if (AnomalyDetected ?? false)
            {
                return "!";
            }
            return "";
        }

    }
}
