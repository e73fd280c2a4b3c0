/*
 * Defines the four frame types carried in a 16-bit word and decodes a complete sample buffer into
 * frames in one pass. Decode can negate the buffer first, then FindSyncPositions scans it for
 * Barker-7 sync headers using a DC-removed, amplitude-normalized correlation. Each hit is
 * Manchester-decoded into a word whose top two bits give the type and whose bits 13:4 hold a
 * 10-bit payload, and the whole word is passed to Crc4.Verify. DynFrame then reads the payload as
 * force, metadata or calibration fields on demand. The decoder keeps no state between calls.
 */
using System;
using System.Collections.Generic;

namespace JalneLor.Device.DynProto
{
    /// <summary>动态力帧类型（帧字 bit[15:14]）</summary>
    public enum FrameType : byte
    {
        ForceLo = 0b00,  // 力值 (Lo 缩放) — 5g/单位
        ForceHi = 0b01,  // 力值 (Hi 缩放) — 100g/单位
        Meta = 0b10,  // 元数据
        Cal = 0b11,  // 标定状态
    }

    public enum MetaSubtype : byte
    {
        Battery = 0,  // 值 0-100 (%)
        Rssi = 1,  // 值 (dBm)
        Snr = 2,  // 值 (dB)
        RadioPower = 3,  // 值 (dBm)
        Retransmit = 4,  // 值: 重传计数
    }

    public enum CalState : byte
    {
        NotCal = 0,
        None = 1,
        Zeroed = 2,
        Full = 3,
        OverLoad = 4,
        FullValErr = 5,
        UserOff = 6,
    }

    /// <summary>批量解码得到的单个帧</summary>
    public class DynFrame
    {
        public FrameType Type { get; init; }
        public ushort RawData { get; init; }
        public bool CrcValid { get; init; }
        public int BufferIndex { get; init; }
        public ushort RawWord { get; init; }

        /// <summary>
        /// Payload units: a Lo raw value of 200 gives 1.0 kg and a Hi raw value of 200 gives 20.0
        /// kg. The 10-bit payload caps Lo at 5.115 kg and Hi at 102.3 kg.
        /// </summary>
        public double ForceKg => Type switch
        {
            FrameType.ForceLo => RawData * 5 / 1000.0,
            FrameType.ForceHi => RawData * 100 / 1000.0,
            _ => 0
        };

        public double ForceGrams => Type switch
        {
            FrameType.ForceLo => RawData * 5,
            FrameType.ForceHi => RawData * 100,
            _ => 0
        };

        /// <summary>
        /// Meta payload: bits 9:7 select the subtype and bits 6:0 hold the value (0–127).
        /// </summary>
        public (MetaSubtype Subtype, byte Value) MetaInfo =>
            ((MetaSubtype)(byte)((RawData >> 7) & 0x07), (byte)(RawData & 0x7F));

        /// <summary>
        /// Cal payload: bits 9:6 give the state and bits 5:0 a value.
        /// </summary>
        public (CalState State, byte Value) CalInfo =>
            ((CalState)(byte)((RawData >> 6) & 0x0F), (byte)(RawData & 0x3F));

        public bool IsForce => Type == FrameType.ForceLo || Type == FrameType.ForceHi;
    }

    /// <summary>
    /// 无状态批处理解码器：Barker-7 同步 + 曼彻斯特 16bit 数据字 + CRC4 校验
    /// </summary>
    public class DynProtoDecoder
    {
        private static readonly int[] Barker7;
        private const int ChipSamples = 4;
        /// <summary>
        /// Frame layout in samples: 28 sync (7 chips × 4) + 4 guard + 96 data (16 bits × 6) = 128.
        /// </summary>
        private const int SyncLength = 28;
        private const int GuardLength = 4;
        private const int HalfBitSamples = 3;
        private const int BitSamples = 6;
        private const int DataBits = 16;
        private const int DataLength = 96;
        private const int FrameLength = 128;
        private static readonly double[] SyncTemplate;
        private const double CorrelationThreshold = 18.0;
        private const int MinFrameSpacing = 110;
        /// <summary>
        /// Samples skipped at the start of the buffer; together with FrameLength it sets the
        /// 192-sample minimum that Decode accepts.
        /// </summary>
        private const int BoundaryGuard = 64;

        static DynProtoDecoder()
        {
            Barker7 = new[] { 1, 1, 1, -1, -1, 1, -1 };
            // Each Barker chip is repeated over its 4 samples, which gives the 28-point template.
            SyncTemplate = new double[SyncLength];
            for (int bit = 0; bit < 7; bit++)
                for (int s = 0; s < ChipSamples; s++)
                    SyncTemplate[bit * ChipSamples + s] = Barker7[bit];
        }

        /// <summary>解码缓冲区内全部帧</summary>
        public List<DynFrame> Decode(double[] buffer, bool invert = false)
        {
            if (buffer == null || buffer.Length < BoundaryGuard + FrameLength)
                return new List<DynFrame>();

            double[] data;
            if (invert)
            {
                // Inversion writes to a new array, so the caller's buffer is left unchanged.
                data = new double[buffer.Length];
                for (int i = 0; i < buffer.Length; i++)
                    data[i] = -buffer[i];
            }
            else
            {
                data = buffer;
            }

            var frames = new List<DynFrame>();
            foreach (int syncPos in FindSyncPositions(data))
            {
                int dataPos = syncPos + SyncLength + GuardLength;
                // A frame whose data region would run past the end of the buffer is dropped.
                if (dataPos + DataLength > data.Length) continue;

                ushort word = DecodeManchesterWord(data, dataPos);
                bool crcOk = Crc4.Verify(word);
                // Frames that fail the CRC are still returned, with CrcValid false, so the caller
                // can count them.
                frames.Add(new DynFrame
                {
                    Type = (FrameType)(byte)((word >> 14) & 0x03),
                    RawData = (ushort)((word >> 4) & 0x03FF),
                    CrcValid = crcOk,
                    BufferIndex = syncPos,
                    RawWord = word
                });
            }
            return frames;
        }

        /// <summary>搜索同步头位置（遵守最小帧间距，并在其后 4 个样本内取相关峰）</summary>
        private List<int> FindSyncPositions(double[] data)
        {
            var positions = new List<int>();
            int start = BoundaryGuard;
            int end = data.Length - FrameLength;
            // Set so that the first candidate at BoundaryGuard already passes the spacing check.
            int lastPos = start - MinFrameSpacing;

            for (int pos = start; pos <= end; pos++)
            {
                if (pos - lastPos < MinFrameSpacing) continue;

                double corr = ComputeCorrelation(data, pos);
                // The threshold applies to the normalized score. A noiseless Barker header scores
                // about 27.7 at any amplitude, so 18.0 accepts roughly two-thirds of an ideal
                // match.
                if (corr <= CorrelationThreshold) continue;

                int bestPos = pos;
                double bestCorr = corr;
                // Refines the hit by checking up to four samples further on for a higher score,
                // because the score can cross the threshold on the rising side of its peak.
                int limit = Math.Min(pos + 4, end);
                for (int p = pos + 1; p <= limit; p++)
                {
                    double c = ComputeCorrelation(data, p);
                    if (c > bestCorr)
                    {
                        bestCorr = c;
                        bestPos = p;
                    }
                }

                positions.Add(bestPos);
                lastPos = bestPos;
                // Together with the loop increment, the scan resumes at bestPos + 128, one full
                // frame later, so a frame's own data is never searched for sync.
                pos = bestPos + FrameLength - 1;
            }
            return positions;
        }

        /// <summary>计算同步头相关值（消除直流分量并按幅度归一化）</summary>
        private static double ComputeCorrelation(double[] data, int offset)
        {
            double mean = 0;
            for (int i = 0; i < SyncLength; i++)
                mean += data[offset + i];
            mean /= SyncLength;

            double corr = 0;
            double energy = 0;
            for (int i = 0; i < SyncLength; i++)
            {
                double v = data[offset + i] - mean;
                corr += SyncTemplate[i] * v;
                energy += v * v;
            }

            // A flat segment has no energy and scores 0 instead of dividing by zero.
            if (energy < 1e-10) return 0;
            // Dividing by the RMS makes the score independent of signal gain, and removing the
            // mean above makes it independent of DC offset.
            return corr / Math.Sqrt(energy / SyncLength);
        }

        /// <summary>曼彻斯特解码 16bit 数据字（前半位 > 后半位 → 1）</summary>
        private static ushort DecodeManchesterWord(double[] data, int offset)
        {
            ushort word = 0;
            for (int b = 0; b < DataBits; b++)
            {
                int bitIdx = offset + b * BitSamples;
                double firstHalf = 0;
                double secondHalf = 0;
                for (int s = 0; s < HalfBitSamples; s++)
                {
                    firstHalf += data[bitIdx + s];
                    secondHalf += data[bitIdx + HalfBitSamples + s];
                }
                // Manchester rule: a high-then-low bit is a 1, and bits are filled MSB first.
                if (firstHalf > secondHalf)
                    word |= (ushort)(1 << (15 - b));
            }
            return word;
        }
    }
}
