/*
 * Decodes frames incrementally: ADC sample packets are fed as they arrive, held in a 1024-sample
 * buffer, and each frame found is placed in a concurrent queue that a consumer drains. Feed
 * records packet pacing, compacts the buffer when a packet would overflow it, appends normalized
 * samples and scans from _searchPos for a Barker-7 header with an unnormalized correlation. Each
 * hit is Manchester-decoded in DecodeAndEnqueue, counted in Stats by CRC result and converted to
 * force, meta or cal fields before being queued. _searchPos and _lastValidFramePos persist between
 * calls, so a header that spans packets is found once enough samples are buffered.
 */
using System;
using System.Collections.Concurrent;

namespace JalneLor.Device.DynProto
{
    /// <summary>
    /// 流式解码器 — 替代 DynProtoDecoder 的无状态批处理
    /// 增量喂入样本，逐帧解码入队
    /// </summary>
    public class DynStreamDecoder
    {
        // ── 环形缓冲 ──
        private readonly double[] _buf = new double[1024];
        private int _bufLen;
        /// <summary>
        /// Position of the last CRC-valid sync. Starting at −110 lets a sync at index 0 pass the
        /// spacing check.
        /// </summary>
        private int _lastValidFramePos = -MinFrameSpacing;

        // ── 位同步搜索 ──
        private int _searchPos;

        // ── 常量 ──
        private const int ChipSamples = 4;
        private const int SyncLen = 28;
        private const int GuardLen = 4;
        private const int DataLen = 96;
        private const int FrameLen = 128;
        private const double CorrThreshold = 18.0;
        /// <summary>
        /// Samples are divided by this value, so an ADC value of 2047 becomes 1.0.
        /// </summary>
        private const double NormFactor = 2047.0;
        private const int MinFrameSpacing = 110;  // 防止 sliding window 产生重叠帧
        private static readonly int[] Barker7 = { 1, 1, 1, -1, -1, 1, -1 };

        // ── 输出队列 ──
        public ConcurrentQueue<DecodedForceFrame> FrameQueue { get; } = new();

        // ── 统计 ──
        public PacingStats Stats { get; } = new();

        // ── 控制 ──
        public bool Invert { get; set; }

        /// <summary>
        /// 喂入原始 ADC 样本（Int16）
        /// </summary>
        public void Feed(int[] samples, int count)
        {
            Stats.RecordPacket();

            // 防溢出：先压缩已消费区域
            if (_bufLen + count > _buf.Length)
            {
                // Only the unscanned tail from _searchPos is kept, shifted to index 0.
                // _lastValidFramePos moves by the same amount so the spacing check stays
                // consistent.
                int keep = _bufLen - _searchPos;
                if (keep > 0) Array.Copy(_buf, _searchPos, _buf, 0, keep);
                _lastValidFramePos -= _searchPos;
                _bufLen = keep;
                _searchPos = 0;
            }

            // 转换并追加
            for (int i = 0; i < count && _bufLen < _buf.Length; i++)
            {
                // Each value is truncated to 16 bits before scaling; samples that still do not fit
                // after compaction are dropped by the loop condition.
                double val = (short)samples[i] / NormFactor;
                _buf[_bufLen++] = Invert ? -val : val;
            }

            // 滑动窗口搜索同步（遵守 110 步最小间距）
            while (_searchPos + FrameLen <= _bufLen)
            {
                // ── 最小间距检查：防止 sliding window 在 sync peak 附近产生重叠帧 ──
                if (_searchPos - _lastValidFramePos < MinFrameSpacing)
                {
                    _searchPos++;
                    continue;
                }

                // The sum is not normalized, so the threshold depends on amplitude. A clean header
                // at level a scores 28a, so 18.0 needs a of about 0.64 or more, roughly 1317 ADC
                // counts.
                double corr = Correlate(_searchPos);

                if (corr >= CorrThreshold)
                {
                    // 找到同步
                    if (DecodeAndEnqueue(_searchPos))
                        _lastValidFramePos = _searchPos;
                    // Advances a full frame whether or not the CRC passed, but only a valid frame
                    // moves the spacing reference.
                    _searchPos += FrameLen;  // 整帧跳过
                }
                else
                {
                    _searchPos++;
                }
            }
        }

        /// <summary>重置解码器状态</summary>
        public void Reset()
        {
            _bufLen = 0;
            _searchPos = 0;
            _lastValidFramePos = -MinFrameSpacing;
            while (FrameQueue.TryDequeue(out _)) { }
            Stats.Reset();
        }

        /// <summary>计算同步头与 Barker-7 模板的相关值</summary>
        private double Correlate(int pos)
        {
            double corr = 0;
            for (int bit = 0; bit < 7; bit++)
            {
                int tmpl = Barker7[bit];
                int baseIdx = pos + bit * ChipSamples;
                for (int s = 0; s < ChipSamples; s++)
                    corr += _buf[baseIdx + s] * tmpl;
            }
            return corr;
        }

        /// <summary>同步成功后解码 16bit 数据 → CRC 校验 → 入队</summary>
        private bool DecodeAndEnqueue(int syncPos)
        {
            int dataPos = syncPos + SyncLen + GuardLen;

            ushort word = 0;
            for (int b = 0; b < 16; b++)
            {
                int bitIdx = dataPos + b * 6;
                double firstHalf = _buf[bitIdx + 0] + _buf[bitIdx + 1] + _buf[bitIdx + 2];
                double secondHalf = _buf[bitIdx + 3] + _buf[bitIdx + 4] + _buf[bitIdx + 5];
                if (firstHalf > secondHalf)
                    word |= (ushort)(1 << (15 - b));
            }

            bool crcOk = Crc4.Verify(word);
            Stats.RecordCrc(crcOk);

            var type = (FrameType)((word >> 14) & 0x03);
            int rawData = (word >> 4) & 0x03FF;

            var frame = new DecodedForceFrame
            {
                Timestamp = DateTime.Now,
                CrcValid = crcOk,
                Type = type
            };

            if (type == FrameType.ForceLo || type == FrameType.ForceHi)
            {
                // Lo: 5g/raw, Hi: 100g/raw
                frame.IsForce = true;
                frame.ForceKg = (type == FrameType.ForceLo ? rawData * 5.0 : rawData * 100.0) / 1000.0;
            }
            else if (type == FrameType.Meta)
            {
                // The meta subtype is payload bits 9:7 and the value is bits 6:0, matching
                // DynFrame.MetaInfo.
                frame.MetaSubtype = (rawData >> 7) & 0x07;
                frame.MetaValue = rawData & 0x7F;
            }
            else if (type == FrameType.Cal)
            {
                frame.CalState = (rawData >> 7) & 0x07;
            }

            // Frames are queued even when the CRC fails, leaving the consumer to count them. Only
            // CRC-valid force frames feed the frame pacing statistics.
            FrameQueue.Enqueue(frame);
            if (frame.IsForce && crcOk) Stats.RecordFrame();
            return crcOk;
        }
    }
}
