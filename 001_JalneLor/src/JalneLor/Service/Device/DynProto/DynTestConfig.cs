namespace JalneLor.Device.DynProto
{
    /// <summary>
    /// 动态测试项目配置 — 统一配置 DYN 模块测试行为参数
    /// </summary>
    public class DynTestConfig
    {
        /// <summary>力量测试 — 每次握力持续时间(秒)</summary>
        public int StrengthGripDurationSec { get; set; } = 5;

        /// <summary>力量测试 — 测试几次取最佳</summary>
        public int StrengthCycleCount { get; set; } = 3;

        /// <summary>力量测试 — 左右手切换休息时长(秒)，默认15秒</summary>
        public int StrengthRestDurationSec { get; set; } = 15;

        /// <summary>MVC 测试 — 最大努力握力持续时间(秒)</summary>
        public int MvcGripDurationSec { get; set; } = 5;

        /// <summary>MVC 测试 — 两次之间的休息时间(秒)</summary>
        public int MvcRestDurationSec { get; set; } = 15;

        /// <summary>耐力测试 — 绿色目标区位置(占MVC百分比)</summary>
        public double EnduranceTargetPct { get; set; } = 50.0;

        /// <summary>耐力测试 — 绿色目标区窗口大小(占MVC百分比)</summary>
        public double EnduranceWindowPct { get; set; } = 5.0;

        /// <summary>耐力测试 — 最大持续时间(秒)，默认300(5分钟)</summary>
        public int EnduranceMaxDurationSec { get; set; } = 300;

        /// <summary>耐力测试 — 连续低于阈值秒数即判定疲劳，默认2秒</summary>
        public int FatigueThresholdSec { get; set; } = 2;

        /// <summary>耐力测试 — 力值低于此值判定为"已松开"(kg)</summary>
        public double GripReleasedThresholdKg { get; set; } = 0.5;

        /// <summary>耐力测试 — 松开持续达到此秒数则判定为松手</summary>
        public int GripReleasedThresholdSec { get; set; } = 2;

        /// <summary>耐力测试 — 纠正语音冷却时间(秒)，默认5秒</summary>
        public int CorrectionCooldownSec { get; set; } = 5;

        /// <summary>耐力测试 — 超出区域后多久播纠正语音(秒)，默认2秒</summary>
        public int CorrectionDelaySec { get; set; } = 2;

        /// <summary>默认配置</summary>
        public static DynTestConfig Default => new();
    }
}
