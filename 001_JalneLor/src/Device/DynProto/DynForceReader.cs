/*
 * Drains decoded frames from the shared queue exposed by BTDevice.DynDecoder and turns them into
 * the static readings, counters and recordings the UI polls. DrainFrames is the one method that
 * processes frames. For each frame it updates a 2 s error window, counts the CRC result, applies
 * the software tare, passes force through a 25 kg-per-frame slew limit, feeds any pending
 * auto-tare capture and appends to an active recording. Once the queue is empty it refreshes
 * IsReceiving and Quality and finishes auto-tare. AutoTare and StartRecording only arm state that
 * later DrainFrames calls act on, and all state is static, so every caller shares one device view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace JalneLor.Device.DynProto
{
    /// <summary>
    /// 动态握力设备 BLE 接收主类 — 统一 API
    ///
    /// 方法:
    ///   Poll()                  — GUI 层每 50~100ms 调用：drain 帧 → LastForceKg
    ///   SetTare()               — 以当前值做软件去皮
    ///   ClearTare()             — 清零去皮
    ///   StartRecording()        — 开始记录
    ///   StopRecording()         — 停止记录，返回样本列表
    ///   AutoTare(durationMs)    — 开始自动去皮采集
    ///
    /// 属性:
    ///   LastForceKg             — 最终可信读数 (tared + slew-rate 过滤)
    ///   LastRawForceKg          — 未过滤读数 (tared)
    ///   LastFrameType           — 0=Lo(5g/单位), 1=Hi(100g/单位)
    ///   IsReceiving             — 是否正在收帧
    ///   Quality                 — 信号质量 (Good/Fair/Poor/Lost)
    ///   CrcErrorCount           — CRC 错误帧数（累计）
    ///   ValidFrameCount         — CRC 校验通过帧数（累计）
    ///   SlewRejectCount         — 双向 slew-rate 拒绝帧数
    ///   DeviceMeta              — 链路元数据 {0=Battery%, 1=RSSI dBm, 2=SNR dB, 3=RadioPwr dBm, 4=Retransmit}
    ///   CalibrationState        — 标定状态 (0=NotCal, 1=None, 2=Zeroed, 3=Full, 4=OverLoad, 5=FullValErr, 6=UserOff)
    ///   Invert                  — 信号反相（极性修正，正常不需要开启）
    ///   AutoTareWarning         — 自动去皮检测到空载负荷过大时为 true
    /// </summary>
    public static class DynForceReader
    {
        private static readonly DynProtoDecoder _decoder = new();

        // ── 软件去皮 ──
        private static double _tareOffset;

        // ── 三点平滑环 ──
        private static readonly double[] _smoothRing = new double[3];
        private static int _smoothPos;

        // ── 信号处理 ──
        private static int _lastProcessedBufferIndex = -1;
        /// <summary>
        /// Baseline for the slew filter: the last tared force that passed. It only moves when a
        /// frame is accepted, so readings that settle more than 25 kg away from it keep being
        /// rejected until one comes back within range or SetTare or Reset zeroes it.
        /// </summary>
        private static double _previousAcceptedForce;
        /// <summary>
        /// Largest allowed jump between consecutive force frames, in kg. Example: with a baseline
        /// of 10 kg and a next tared frame of 40 kg, |40−10| = 30 &gt; 25, so LastForceKg stays at
        /// 10 while LastRawForceKg shows 40.
        /// </summary>
        private const double MaxSlewRateKgPerFrame = 25;
        /// <summary>
        /// Time of the last CRC-valid force frame. It starts at MinValue, so IsReceiving stays
        /// false until the first force frame arrives.
        /// </summary>
        private static DateTime _lastValidForceTime = DateTime.MinValue;

        // ── 差分质量监控 ──
        private static int _windowErrors;
        /// <summary>
        /// Frame counts inside the current 2 s window. ComputeQuality uses these instead of the
        /// lifetime CRC totals, so quality recovers after an error burst.
        /// </summary>
        private static int _windowTotal;
        private const double WindowDurationSec = 2;
        private static DateTime _windowStart = DateTime.Now;

        // ── 数据记录 ──
        private static List<DynForceSample>? _samples;
        /// <summary>
        /// Reference point for DynForceSample.TimeSeconds: each sample stores the seconds since
        /// StartRecording at the moment the frame is drained.
        /// </summary>
        private static DateTime _recordingStart;
        private static bool _isRecording;

        // ── 自动去皮 ──
        private static List<double>? _autoTareValues;
        /// <summary>
        /// Capture deadline. Frames are sampled while the current time is before it, and
        /// FinalizeAutoTare applies the result in the first DrainFrames after it passes.
        /// </summary>
        private static DateTime _autoTareEnd;

        // ── 公开属性 ──
        public static double LastForceKg { get; private set; }
        public static double LastRawForceKg { get; private set; }
        public static FrameType LastFrameType { get; private set; }
        public static bool IsReceiving { get; private set; }
        public static SignalQuality Quality { get; private set; }
        public static long CrcErrorCount { get; private set; }
        public static long ValidFrameCount { get; private set; }
        public static long SlewRejectCount { get; private set; }
        public static Dictionary<int, int> DeviceMeta { get; } = new();
        public static int CalibrationState { get; private set; }
        public static bool Invert { get; set; }
        public static bool AutoTareWarning { get; private set; }

        /// <summary>
        /// 轮询接收力值：drain 帧队列，逐帧处理（CRC、去皮、slew-rate、元数据、记录）
        /// 每帧都独立处理，防止 50ms 内 23 帧被只取最后 1 帧
        /// 返回本次 drain 中接收的有效力值帧数（0 = 本 tick 无新数据）
        /// </summary>
        public static int DrainFrames()
        {
            // Every queued frame is consumed here, so a tick that received several frames
            // processes each one instead of only the newest.
            var queue = BTDevice.DynDecoder.FrameQueue;
            int forceCount = 0;
            while (queue.TryDequeue(out var frame))
            {
                // 滑动窗口每 2s 重置
                ResetWindowIfExpired();
                // The window is checked before counting, so a frame that arrives after 2 s lands
                // in a fresh window.
                _windowTotal++;

                // Failed frames still count toward the window. When recording, they leave a
                // placeholder sample that repeats the previous raw reading and scale, flagged
                // CrcValid = false, which keeps the sample timeline continuous.
                if (!frame.CrcValid)
                {
                    CrcErrorCount++;
                    _windowErrors++;
                    if (_isRecording && _samples != null)
                        _samples.Add(new DynForceSample
                        {
                            TimeSeconds = (DateTime.Now - _recordingStart).TotalSeconds,
                            ForceKg = LastRawForceKg,
                            Scale = LastFrameType,
                            CrcValid = false
                        });
                    // Skipping the rest of the loop means a corrupted word never changes the force
                    // readings, DeviceMeta or CalibrationState.
                    continue;
                }

                ValidFrameCount++;

                if (frame.IsForce)
                {
                    double rawForce = frame.ForceKg;
                    // Tare is subtracted from the frame value. Auto-tare below samples rawForce,
                    // not afterTare, so its median is an absolute offset.
                    double afterTare = rawForce - _tareOffset;

                    // 始终更新 LastRawForceKg + LastFrameType（无条件输出）
                    LastRawForceKg = afterTare;
                    LastFrameType = frame.Type;
                    _lastValidForceTime = DateTime.Now;
                    // Counted before the slew check, so the return value includes frames the
                    // filter rejects.
                    forceCount++;

                    // 双向 slew-rate 拒绝
                    if (Math.Abs(afterTare - _previousAcceptedForce) <= MaxSlewRateKgPerFrame)
                    {
                        LastForceKg = afterTare;
                        _previousAcceptedForce = afterTare;
                    }
                    else
                    {
                        // A rejected frame holds LastForceKg at the baseline rather than dropping
                        // it to zero.
                        SlewRejectCount++;
                        LastForceKg = _previousAcceptedForce; // 保持前值
                    }

                    // 自动去皮采集
                    if (_autoTareValues != null && DateTime.Now < _autoTareEnd)
                        _autoTareValues.Add(rawForce);

                    // 记录
                    if (_isRecording && _samples != null)
                        _samples.Add(new DynForceSample
                        {
                            TimeSeconds = (DateTime.Now - _recordingStart).TotalSeconds,
                            ForceKg = LastRawForceKg,
                            Scale = frame.Type,
                            CrcValid = true
                        });
                }
                else if (frame.Type == FrameType.Meta)
                {
                    // Meta frames overwrite the entry for their subtype, so DeviceMeta keeps only
                    // the newest value for each key.
                    DeviceMeta[frame.MetaSubtype] = frame.MetaValue;
                }
                else if (frame.Type == FrameType.Cal)
                {
                    CalibrationState = frame.CalState;
                }
            }

            // Evaluated once per drain. With no force frame in the last 500 ms the reader reports
            // not receiving, and ComputeQuality then returns Lost.
            IsReceiving = (DateTime.Now - _lastValidForceTime).TotalMilliseconds < 500;
            Quality = ComputeQuality();

            // Runs even when the queue was empty, so an auto-tare deadline that passes between
            // frames is still finalized.
            FinalizeAutoTare();
            return forceCount;
        }


        /// <summary>
        /// 向后兼容: 旧调用点仍调 Poll()，内部转调 DrainFrames()
        /// </summary>
        public static void Poll() => DrainFrames();

        /// <summary>
        /// 软件去皮: 以当前值为偏移量做软件去皮
        /// </summary>
        public static void SetTare()
        {
            // LastForceKg is already tared, so adding it stacks on any existing offset. Example:
            // offset 1 kg and raw 3 kg give LastForceKg 2; the offset becomes 3, and the next 3 kg
            // raw frame reads 0.
            _tareOffset += LastForceKg;
            // 清空平滑环
            _smoothRing[0] = _smoothRing[1] = _smoothRing[2] = 0;
            _previousAcceptedForce = 0; // 清除 slew 基准（防止去皮跳变被拒）
            LastForceKg = 0;
            LastRawForceKg = 0;
        }

        /// <summary>
        /// 清零去皮
        /// </summary>
        public static void ClearTare()
        {
            _tareOffset = 0;
        }

        /// <summary>
        /// 自动去皮采集（非阻塞）：在 durationMs 内累积读数，
        /// 完成后自动应用中值作为去皮值。空载检测：中值 > 0.5kg 时发出警告。
        /// 使用方式: DynForceReader.AutoTare(1000); 然后在后续 DrainFrames 中自动完成
        /// </summary>
        public static void AutoTare(int durationMs = 1000)
        {
            // Starting a new capture discards any unfinished one. Values are collected in
            // DrainFrames and applied by FinalizeAutoTare.
            _autoTareValues = new List<double>();
            _autoTareEnd = DateTime.Now.AddMilliseconds(durationMs);
        }

        // ── 数据记录 ──

        public static void StartRecording()
        {
            _samples = new List<DynForceSample>();
            _recordingStart = DateTime.Now;
            _isRecording = true;
        }

        public static List<DynForceSample> StopRecording()
        {
            _isRecording = false;
            // Returns an empty list when StartRecording was never called. The list is handed to
            // the caller and the reader drops its own reference.
            var result = _samples ?? new List<DynForceSample>();
            _samples = null;
            return result;
        }

        /// <summary>
        /// 重置所有状态（新会话时调用）
        /// </summary>
        public static void Reset()
        {
            LastForceKg = 0;
            LastRawForceKg = 0;
            LastFrameType = FrameType.ForceLo;
            IsReceiving = false;
            Quality = SignalQuality.Lost;
            CrcErrorCount = 0;
            ValidFrameCount = 0;
            DeviceMeta.Clear();
            CalibrationState = 0;
            _smoothRing[0] = _smoothRing[1] = _smoothRing[2] = 0;
            _smoothPos = 0;
            _previousAcceptedForce = 0;
            SlewRejectCount = 0;
            _lastProcessedBufferIndex = -1;
            _lastValidForceTime = DateTime.MinValue;
            _windowErrors = 0;
            _windowTotal = 0;
            _windowStart = DateTime.Now;
            _isRecording = false;
            _samples = null;
            _autoTareValues = null;
            AutoTareWarning = false;
        }

        // ── 内部方法 ──

        private static void ResetWindowIfExpired()
        {
            // The window resets on elapsed wall time, not on frame count, so a quiet period longer
            // than 2 s clears the counts at the next frame.
            if ((DateTime.Now - _windowStart).TotalSeconds >= WindowDurationSec)
            {
                _windowErrors = 0;
                _windowTotal = 0;
                _windowStart = DateTime.Now;
            }
        }

        private static SignalQuality ComputeQuality()
        {
            // Silence takes priority over the error rate.
            if (!IsReceiving) return SignalQuality.Lost;

            // 用滑动窗口算质量，而非累计值
            if (_windowTotal == 0) return SignalQuality.Good;
            // Example: 3 CRC errors among 20 frames in the window give 0.15, which falls in the <
            // 0.30 band, so quality is Fair.
            double errorRate = (double)_windowErrors / _windowTotal;
            return errorRate switch
            {
                < 0.05 => SignalQuality.Good,
                < 0.30 => SignalQuality.Fair,
                < 0.80 => SignalQuality.Poor,
                _ => SignalQuality.Lost
            };
        }

        private static void FinalizeAutoTare()
        {
            // Returns while no capture is armed or while its deadline is still ahead.
            if (_autoTareValues == null || DateTime.Now < _autoTareEnd) return;
            if (_autoTareValues.Count > 0)
            {
                var sorted = _autoTareValues.OrderBy(v => v).ToList();
                // Takes the element at Count/2, so an even count uses the upper middle: [0.1, 0.2,
                // 0.3, 0.4] gives index 2, which is 0.3 kg.
                double median = sorted[sorted.Count / 2];
                // A median above 0.5 kg is treated as load on the handle: the warning is set and
                // the existing offset is left alone. Otherwise the median replaces, rather than
                // adds to, the current offset.
                AutoTareWarning = median > 0.5;
                if (!AutoTareWarning)
                    _tareOffset = median;
            }
            // Cleared in every case, including an empty capture, which applies nothing.
            _autoTareValues = null;
        }
    }
}
