/*
 * Keeps exponential moving averages of packet and frame intervals and their jitter, plus CRC
 * outcome counts. The stream decoder feeds it on every packet, every valid force frame and every
 * decoded word. Each series seeds itself on its first call and updates from the measured gap
 * afterwards.
 */
using System;

namespace JalneLor.Device.DynProto
{
    /// <summary>
    /// WIABLE256 帧节奏统计
    /// 初始估计：10ms 包间隔，128ms 帧间隔
    /// </summary>
    public class PacingStats
    {
        public double PacketIntervalMs;
        public double PacketJitterMs;
        public double FrameIntervalMs;
        public double FrameJitterMs;
        public long TotalPackets;
        public long TotalFrames;
        public long CrcErrors;
        public long CrcValid;
        public double BurstRatio;  // 突发比例

        private long _burstCount;
        private DateTime _lastPacketTime;
        private DateTime _lastFrameTime;
        private double _packetVariance;
        private double _frameVariance;
        private bool _packetInitialized;
        private bool _frameInitialized;
        /// <summary>
        /// Smoothing weight for every average. Example: an interval of 10 ms and a 30 ms gap give
        /// 10·0.95 + 30·0.05 = 11 ms; the 19 ms deviation adds 361·0.05 to a zero variance, giving
        /// a jitter of about 4.25 ms.
        /// </summary>
        private const double Alpha = 0.05;

        public void RecordPacket()
        {
            var now = DateTime.Now;
            TotalPackets++;

            if (_packetInitialized)
            {
                double delta = (now - _lastPacketTime).TotalMilliseconds;
                // Gaps under 3 ms count as bursts; the ratio stays 0 until more than 10 packets
                // have been seen.
                if (delta < 3.0) _burstCount++;
                BurstRatio = TotalPackets > 10 ? (double)_burstCount / TotalPackets : 0;

                PacketIntervalMs = PacketIntervalMs * (1 - Alpha) + delta * Alpha;
                double d = delta - PacketIntervalMs;
                _packetVariance = _packetVariance * (1 - Alpha) + d * d * Alpha;
                PacketJitterMs = Math.Sqrt(_packetVariance);
            }
            else
            {
                // The first packet only seeds the 10 ms estimate, because there is no earlier
                // timestamp to measure from.
                PacketIntervalMs = 10.0;
                _packetInitialized = true;
            }
            _lastPacketTime = now;
        }

        public void RecordFrame()
        {
            var now = DateTime.Now;
            TotalFrames++;

            if (_frameInitialized)
            {
                double delta = (now - _lastFrameTime).TotalMilliseconds;
                FrameIntervalMs = FrameIntervalMs * (1 - Alpha) + delta * Alpha;
                double d = delta - FrameIntervalMs;
                _frameVariance = _frameVariance * (1 - Alpha) + d * d * Alpha;
                FrameJitterMs = Math.Sqrt(_frameVariance);
            }
            else
            {
                FrameIntervalMs = 128.0;
                _frameInitialized = true;
            }
            _lastFrameTime = now;
        }

        public void RecordCrc(bool valid)
        {
            if (valid) CrcValid++; else CrcErrors++;
        }

        public void Reset()
        {
            // Clearing the initialized flags makes the next Record call reseed rather than measure
            // a gap from a stale timestamp.
            TotalPackets = TotalFrames = CrcErrors = CrcValid = 0;
            _burstCount = 0;
            BurstRatio = 0;
            PacketIntervalMs = 10.0;
            PacketJitterMs = 0;
            FrameIntervalMs = 128.0;
            FrameJitterMs = 0;
            _packetVariance = _frameVariance = 0;
            _packetInitialized = _frameInitialized = false;
        }
    }
}
