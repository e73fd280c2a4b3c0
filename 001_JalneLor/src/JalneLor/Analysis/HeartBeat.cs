/*
 * Holds one beat's sample position and interval length; iHR reads the length as milliseconds and
 * converts it to beats per minute, so 800 gives 75.
 */
using JalneLor.DrawingTools;

namespace JalneLor.Analysis
{
    public class HeartBeat
    {
        public int Position { get; set; }

        public int Length { get; set; }

        public double iHR => Extensions.EnsureNotNan(60000.0 / this.Length);

        public static HeartBeat FromHrvPoint(HrvPoint p)
        {
            return new HeartBeat()
            {
                Length= p.length,
                Position= p.position
            };
        }
    }
}
