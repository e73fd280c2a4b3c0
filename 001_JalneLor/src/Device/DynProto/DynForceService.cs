/*
 * Holds the sample record used for recordings and the test-phase logic that runs on top of
 * DynForceReader's filtered reading. Update is called once per timer tick with the number of force
 * frames just drained. It appends to a 120 s force history, tracks the running peak during a grip
 * phase and, while endurance tracking is on, classifies the force against the green zone and adds
 * tick lengths to run timers. ShouldPlayCorrection and CheckEnduranceTermination make their
 * decisions from those timers and the current force. History times are seconds since the last
 * Reset, and InitEnduranceZone sets the zone bounds that the endurance timers compare against.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalneLor.Device.DynProto
{
    /// <summary>
    /// One recorded frame. TimeSeconds is relative to the start of recording, ForceKg is the tared
    /// but unfiltered reading, and CrcValid = false marks a placeholder that repeats the previous
    /// value.
    /// </summary>
    public class DynForceSample
    {
        public double TimeSeconds { get; set; }
        public double ForceKg { get; set; }
        public FrameType Scale { get; set; }
        public bool CrcValid { get; set; }
    }

    /// <summary>
    /// 动态测试逻辑服务：峰值检测、耐力区跟踪、纠正语音与终止判定。
    /// </summary>
    public static class DynForceService
    {
        // ── Current force ──

        /// <summary>当前读数（kg），由 DynForceReader 更新。</summary>
        public static double CurrentForceKg => DynForceReader.LastForceKg;

        /// <summary>未经 slew-rate 过滤的读数（kg，已去皮），用于调试追踪</summary>
        public static double RawForceKg => DynForceReader.LastRawForceKg;

        // ── 动态 TestA/B 峰值状态 ──
        public static double RunningPeakKg { get; private set; }
        /// <summary>
        /// Milliseconds from BeginGripPhase to the tick where RunningPeakKg last increased; its
        /// resolution is one Update tick.
        /// </summary>
        public static int TimeToPeakMs { get; private set; }
        public static bool IsGripActive { get; private set; }

        // 进行中的测试计时
        private static DateTime _gripStartTime;
        private static DateTime _serviceStartTime;

        // 峰值检测状态机
        private static PeakState _peakState;
        private static double _peakRunningMax;
        private static DateTime _peakRiseStartTime;
        private static DateTime _lastPeakTime;

        // ── Endurance zone ──
        public static bool IsInGreenZone { get; private set; }
        private static bool _enduranceTracking;
        private static long _timeInZoneMs;
        private static long _timeOutOfZoneMs;
        private static long _consecutiveBelowMs;
        private static long _consecutiveAboveMs;
        private static long _consecutiveReleasedMs;
        private static DateTime _lastCorrectionTime;
        private static DateTime _enduranceStartTime;

        // ── Force history (for grip-phase average) ──
        public static List<(double Time, double Force)> ForceHistory { get; } = new();
        private const double HistoryWindowSec = 120;

        // ── MVC / 结果 ──
        public static double MvcKg { get; private set; }
        /// <summary>
        /// Requires at least two entries in MvcAttempts and an MvcKg of 2 kg or more. MvcKg itself
        /// is set only by SetMvc or InitEnduranceZone.
        /// </summary>
        public static bool IsMvcValid => MvcAttempts.Count >= 2 && MvcKg >= 2.0;
        public static List<double> MvcAttempts { get; } = new();
        public static double TargetForceKg { get; private set; }
        public static double GreenZoneLower { get; private set; }
        public static double GreenZoneUpper { get; private set; }
        public static long ElapsedGripMs { get; private set; }
        public static double TimeOnTargetPct { get; private set; }

        // ── 配置 ──
        private static DynTestConfig _config = DynTestConfig.Default;
        public static DynTestConfig Config => _config;

        // ── 更新逻辑 ──

        /// <summary>
        /// 每次计时器 tick 调用一次。更新当前力值、峰值检测、记录历史。
        /// </summary>
        public static void Update(int tickIntervalMs = 50, int newForceFrames = 0)
        {
            // Seconds since the last Reset. ForceHistory times and the grip-start cutoff in
            // EndGripPhase share this clock.
            double now = (DateTime.Now - _serviceStartTime).TotalSeconds;
            double force = CurrentForceKg;

            // 历史记录
            if (newForceFrames > 0)
                ForceHistory.Add((now, force));

            // 清理旧历史（仅保留最近 120s）
            double cutoff = now - HistoryWindowSec;
            // History is appended in time order, so removing from the front until the first entry
            // is within 120 s prunes every stale point. Ticks without new frames add nothing,
            // which avoids storing repeated copies of a held value.
            while (ForceHistory.Count > 0 && ForceHistory[0].Time < cutoff)
                ForceHistory.RemoveAt(0);

            // 峰值检测
            if (IsGripActive)
            {
                ElapsedGripMs = (long)(DateTime.Now - _gripStartTime).TotalMilliseconds;
                // The comparison is strictly greater, so a plateau keeps the time of the first
                // tick that reached it.
                if (force > RunningPeakKg)
                {
                    RunningPeakKg = force;
                    TimeToPeakMs = (int)ElapsedGripMs;
                }
            }

            // 耐力区逻辑
            if (_enduranceTracking)
                UpdateEnduranceZone(tickIntervalMs);
        }

        public static void BeginGripPhase()
        {
            IsGripActive = true;
            RunningPeakKg = 0;
            TimeToPeakMs = 0;
            _gripStartTime = DateTime.Now;
            ElapsedGripMs = 0;
        }

        /// <summary>
        /// 结束握力阶段，返回 (峰值, exProTime, 握力阶段平均值)。
        /// </summary>
        public static (double peak, int exPro, double avg) EndGripPhase()
        {
            IsGripActive = false;
            double peak = RunningPeakKg;
            int exPro = TimeToPeakMs;

            // 握力阶段开始以来的数据平均
            double gripStart = (DateTime.Now - _serviceStartTime).TotalSeconds - (ElapsedGripMs / 1000.0);
            // Averages only history entries since the grip began. gripStart is rebuilt as the
            // current service time minus ElapsedGripMs as last set by Update.
            var preAvg = ForceHistory
                .Where(h => h.Time >= gripStart)
                .Select(h => h.Force)
                .ToList();
            // Falls back to the peak when no entry qualifies, for example when no frames arrived
            // during the grip.
            double avg = preAvg.Count > 0 ? preAvg.Average() : peak;

            return (peak, exPro, avg);
        }

        // ── 耐力区 ──

        public static void SetMvc(double mvcKg)
        {
            MvcKg = mvcKg;
        }

        public static void InitEnduranceZone(double mvcKg, double windowPct = 5.0)
        {
            MvcKg = mvcKg;
            // Example: mvcKg 40, EnduranceTargetPct 50 and windowPct 5 give a 20 kg target with a
            // 2 kg half-width, so the zone is 18–22 kg. The half-width comes from the windowPct
            // argument, not from the config's EnduranceWindowPct.
            TargetForceKg = mvcKg * (_config.EnduranceTargetPct / 100.0);
            GreenZoneLower = TargetForceKg - mvcKg * windowPct / 100.0;
            GreenZoneUpper = TargetForceKg + mvcKg * windowPct / 100.0;
        }

        public static void BeginEnduranceTracking()
        {
            // Zeroes every counter and sets _lastCorrectionTime to MinValue, so the cooldown does
            // not block the first correction.
            _enduranceTracking = true;
            _enduranceStartTime = DateTime.Now;
            _timeInZoneMs = 0;
            _timeOutOfZoneMs = 0;
            _consecutiveBelowMs = 0;
            _consecutiveAboveMs = 0;
            _consecutiveReleasedMs = 0;
            _lastCorrectionTime = DateTime.MinValue;
            TimeOnTargetPct = 0;
            IsInGreenZone = false;
        }

        public static void EndEnduranceTracking()
        {
            _enduranceTracking = false;
        }

        /// <summary>
        /// 检查纠正语音播放。超出 EnduranceZone 后延迟且冷却期后返回音频文件名。
        /// 返回 true 当语音应被调用方播放。
        /// </summary>
        public static bool ShouldPlayCorrection(out string? audioFile)
        {
            audioFile = null;
            if (!_enduranceTracking) return false;
            // With the defaults, the cooldown is 5 s from the last correction returned.
            if ((DateTime.Now - _lastCorrectionTime).TotalSeconds < _config.CorrectionCooldownSec) return false;
            // No correction is played while the force is below the released threshold; that case
            // is left to CheckEnduranceTermination.
            if (CurrentForceKg < _config.GripReleasedThresholdKg) return false;

            // The delay is compared in milliseconds. With CorrectionDelaySec 2, the force must
            // stay above the zone for 2000 ms of summed tick time, which is 40 Update calls at 50
            // ms.
            if (CurrentForceKg > GreenZoneUpper && _consecutiveAboveMs >= _config.CorrectionDelaySec * 1000)
            {
                audioFile = "dyn_mene";
                _lastCorrectionTime = DateTime.Now;
                return true;
            }
            if (CurrentForceKg < GreenZoneLower && _consecutiveBelowMs >= _config.CorrectionDelaySec * 1000)
            {
                audioFile = "dyn_vice";
                _lastCorrectionTime = DateTime.Now;
                return true;
            }
            return false;
        }

        /// <summary>
        /// 检查耐力测试终止条件。
        /// 返回终止原因，无终止返回 None。
        /// </summary>
        public static EnduranceTerminationReason CheckEnduranceTermination()
        {
            if (!_enduranceTracking) return EnduranceTerminationReason.None;
            // The checks run in priority order. _consecutiveReleasedMs grows only on ticks that
            // also grow _consecutiveBelowMs and is reset whenever that one is, so it never exceeds
            // it. As long as FatigueThresholdSec is not above GripReleasedThresholdSec (defaults 2
            // and 2), Fatigue is returned first.
            if (_consecutiveBelowMs >= _config.FatigueThresholdSec * 1000)
                return EnduranceTerminationReason.Fatigue;
            if (_consecutiveReleasedMs >= _config.GripReleasedThresholdSec * 1000)
                return EnduranceTerminationReason.GripReleased;
            // Timeout uses wall time since BeginEnduranceTracking, unlike the other two checks,
            // which use summed tick lengths.
            if ((DateTime.Now - _enduranceStartTime).TotalSeconds >= _config.EnduranceMaxDurationSec)
                return EnduranceTerminationReason.Timeout;
            return EnduranceTerminationReason.None;
        }

        public static double EnduranceElapsedSec
        {
            get
            {
                if (!_enduranceTracking) return 0;
                return (DateTime.Now - _enduranceStartTime).TotalSeconds;
            }
        }

        /// <summary>
        /// In-zone time summed from tick lengths and converted to seconds.
        /// </summary>
        public static double ScoredTimeSec => _timeInZoneMs / 1000.0;

        public static void SetConfig(DynTestConfig config)
        {
            // A null config falls back to a fresh default instance.
            _config = config ?? DynTestConfig.Default;
        }

        public static void Reset()
        {
            _config = DynTestConfig.Default;
            RunningPeakKg = 0;
            TimeToPeakMs = 0;
            IsGripActive = false;
            IsInGreenZone = false;
            ElapsedGripMs = 0;
            ForceHistory.Clear();
            MvcKg = 0;
            MvcAttempts.Clear();
            TargetForceKg = 0;
            GreenZoneLower = 0;
            GreenZoneUpper = 0;
            TimeOnTargetPct = 0;
            _enduranceTracking = false;
            _timeInZoneMs = 0;
            _timeOutOfZoneMs = 0;
            _consecutiveBelowMs = 0;
            _consecutiveAboveMs = 0;
            _consecutiveReleasedMs = 0;
            _lastCorrectionTime = DateTime.MinValue;
            _peakState = PeakState.Idle;
            _peakRunningMax = 0;
            // Restarts the service clock; ForceHistory is cleared above because its times were
            // measured on the old clock.
            _serviceStartTime = DateTime.Now;
        }

        // ── 内部方法 ──

        private static void UpdateEnduranceZone(int tickMs)
        {
            // Each call adds the caller's tickMs to exactly one of in-zone or out-of-zone time, so
            // the totals are only as accurate as the interval passed to Update.
            double force = CurrentForceKg;
            // Both bounds are inclusive, so a force of exactly 18.0 or 22.0 kg counts as on
            // target.
            IsInGreenZone = force >= GreenZoneLower && force <= GreenZoneUpper;

            if (IsInGreenZone)
            {
                _timeInZoneMs += tickMs;
                _consecutiveBelowMs = 0;
                _consecutiveAboveMs = 0;
                _consecutiveReleasedMs = 0;
            }
            else if (force > GreenZoneUpper)
            {
                _timeOutOfZoneMs += tickMs;
                _consecutiveAboveMs += tickMs;
                _consecutiveBelowMs = 0;
                _consecutiveReleasedMs = 0;
            }
            else
            {
                _timeOutOfZoneMs += tickMs;
                _consecutiveBelowMs += tickMs;
                _consecutiveAboveMs = 0;
                // Below-zone ticks also track release. Under GripReleasedThresholdKg (default 0.5
                // kg) the released run grows, otherwise it restarts, while the below run keeps
                // growing either way.
                if (force < _config.GripReleasedThresholdKg)
                    _consecutiveReleasedMs += tickMs;
                else
                    _consecutiveReleasedMs = 0;
            }

            long total = _timeInZoneMs + _timeOutOfZoneMs;
            // Example: 6000 ms in zone and 2000 ms out give 75 %; the value stays 0 until the
            // first tick.
            TimeOnTargetPct = total > 0 ? _timeInZoneMs * 100.0 / total : 0;
        }
    }
}
