using System;
using System.Collections.Generic;
using JalneLor.Model;

namespace JalneLor.Device.DynProto
{
    /// <summary>
    /// 动态测试完整原始数据 — 四维数据采集
    /// w1 原始数据 / w2 事件数据 / w3 个人数据 / w4 公共数据
    /// </summary>
    public class DynRawData
    {
        // ── w3: 个人数据 ──
        public DynHand Hand { get; set; }
        public int HandlePositionMm { get; set; }

        // ── w4: 公共数据 ──
        public DYNType TestType { get; set; }
        /// <summary>
        /// StartTime and EndTime stay DateTime.MinValue until assigned, so a duration computed
        /// before both are set is meaningless.
        /// </summary>
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public double SoftwareTare { get; set; }
        public string? Firmware { get; set; }

        // ── w1: 原始力值样本 ──
        public List<DynForceSample> ForceSamples { get; set; } = new();

        // ── w2: 事件数据 ──
        public List<DynEvent> Events { get; set; } = new();

        // ── 设备元数据快照 ──
        public Dictionary<int, int> DeviceMeta { get; set; } = new();

        // ── 手环 PPG 原始数据 ──
        public List<short> RawPpgData { get; set; } = new();
        public List<int> RawPpgPackets { get; set; } = new();
    }

    /// <summary>事件数据</summary>
    public class DynEvent
    {
        public double TimeSeconds { get; set; }
        public DynEventType Type { get; set; }
        public string? Label { get; set; }
        /// <summary>
        /// Both payload values are nullable; an event may carry either, both or neither, so readers
        /// must check before use.
        /// </summary>
        public int? IntValue { get; set; }
        public double? DoubleValue { get; set; }
    }
}
