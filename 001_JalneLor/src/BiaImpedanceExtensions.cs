using JalneLor.Device;

namespace JalneLor
{
    internal static class BiaImpedanceExtensions
    {
        /// <summary>Měření segmentu na 5 kHz (null, pokud v záznamu chybí).</summary>
        public static BiaImpedance Get5k(this List<BiaImpedance> data) => data.FirstOrDefault(x => x.Frequency == 5000);

        /// <summary>Měření segmentu na 50 kHz (null, pokud v záznamu chybí).</summary>
        public static BiaImpedance Get50k(this List<BiaImpedance> data) => data.FirstOrDefault(x => x.Frequency == 50000);

        /// <summary>Měření segmentu na 500 kHz (null, pokud v záznamu chybí).</summary>
        public static BiaImpedance Get500k(this List<BiaImpedance> data) => data.FirstOrDefault(x => x.Frequency == 500000);
    }
}
