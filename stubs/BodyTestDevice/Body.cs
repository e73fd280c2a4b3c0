// The body that the stand-in BodyTest board measures: segment impedances from a Cole model, an ECG and a finger PPG
// with a heartbeat of about 70 /min whose RR intervals vary with breathing (0.22 Hz) and a slow 0.1 Hz rhythm.
using System.Numerics;

namespace BodyTestDevice
{
    internal sealed class Body
    {
        private static readonly int[] Frequencies = { 5000, 50000, 500000 };

        // Cole model per segment (R0, R∞ in Ω), LeftArm, RightArm, LeftLeg, RightLeg, Trunk; fc 50 kHz, α 0.72
        private static readonly (double R0, double RInf)[] Segments = { (318, 228), (310, 222), (278, 200), (283, 204), (25.5, 18.3) };

        private readonly Random rnd = new Random();
        private readonly List<double> beats = new List<double> { 0.3 };  // R-wave times, s

        /// <summary>
        /// The 7 segments in BiaSegmentName order (LeftArm, RightArm, LeftLeg, RightLeg, Trunk, WholeBodyL, WholeBodyR),
        /// each as (Hz, |Z| Ω, phase angle °) at 5, 50 and 500 kHz; whole body = arm + trunk + leg of one side.
        /// </summary>
        internal static List<List<(int Hz, double Z, double Phase)>> MeasureBia()
        {
            var rnd = new Random();
            var z = new Complex[7][];
            for (int s = 0; s < 5; s++)
            {
                double jitter = 1 + 0.01 * (rnd.NextDouble() - 0.5);
                z[s] = Frequencies.Select(f => Cole(Segments[s].R0 * jitter, Segments[s].RInf * jitter, f)).ToArray();
            }
            z[5] = Frequencies.Select((_, i) => z[0][i] + z[4][i] + z[2][i]).ToArray();
            z[6] = Frequencies.Select((_, i) => z[1][i] + z[4][i] + z[3][i]).ToArray();
            return z.Select(seg => seg.Select((v, i) => (Frequencies[i], v.Magnitude, -v.Phase * 180 / Math.PI)).ToList()).ToList();
        }

        private static Complex Cole(double r0, double rInf, double f)
            => rInf + (r0 - rInf) / (1 + Complex.Pow(Complex.ImaginaryOne * f / 50000, 0.72));

        /// <summary>ECG in ADC counts (R wave about 600) at time t, s.</summary>
        internal short Ecg(double t)
        {
            Extend(t);
            double v = 15 * Math.Sin(2 * Math.PI * t / 4.5);             // breathing baseline
            foreach (double r in beats)
            {
                double d = t - r;
                v += 600 * (0.12 * G(d + 0.2, 0.025) - 0.1 * G(d + 0.035, 0.01) + G(d, 0.01)
                    - 0.2 * G(d - 0.035, 0.01) + 0.3 * G(d - 0.25, 0.04));
            }
            return (short)Math.Round(v + 6 * (rnd.NextDouble() - 0.5));
        }

        /// <summary>PPG in ADC counts at time t, s: the pulse reaches the finger 0.22 s after the R wave.</summary>
        internal short Ppg(double t)
        {
            Extend(t);
            double v = -350;
            foreach (double r in beats)
            {
                double d = t - r - 0.22;
                if (d < 0)
                    continue;
                v += 700 * (d < 0.12 ? 0.5 * (1 - Math.Cos(Math.PI * d / 0.12)) : Math.Exp(-(d - 0.12) / 0.3) + 0.2 * G(d - 0.38, 0.04));
            }
            return (short)Math.Round(v + 6 * (rnd.NextDouble() - 0.5));
        }

        private static double G(double d, double width) => Math.Exp(-d * d / (2 * width * width));

        /// <summary>Keeps the beats from 3 s before t to 1 s after it.</summary>
        private void Extend(double t)
        {
            while (beats[^1] < t + 1)
            {
                double last = beats[^1];
                beats.Add(last + 0.86 + 0.04 * Math.Sin(2 * Math.PI * last / 4.5) + 0.02 * Math.Sin(2 * Math.PI * 0.1 * last)
                    + 0.02 * (rnd.NextDouble() - 0.5));
            }
            while (beats.Count > 2 && beats[0] < t - 3)
                beats.RemoveAt(0);
        }
    }
}
