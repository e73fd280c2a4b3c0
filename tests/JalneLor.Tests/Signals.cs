using JalneLor.Device;

namespace JalneLor.Tests
{
    // Synthetic recordings at 1 kHz in the board's ADC counts, as the program stores them.
    internal static class Signals
    {
        // beat times (ms) from 0.3 s to the end, each interval given by rr(time in s)
        internal static List<int> Beats(int length, Func<double, double> rr)
        {
            var beats = new List<int> { 300 };
            while (true)
            {
                int next = beats[^1] + (int)Math.Round(rr(beats[^1] / 1000.0));
                if (next > length - 600)
                    return beats;
                beats.Add(next);
            }
        }

        internal static List<int> Intervals(IList<int> beats) => beats.Skip(1).Zip(beats, (b, a) => b - a).ToList();

        internal static double Sd(IEnumerable<int> values)
        {
            var v = values.Select(x => (double)x).ToList();
            double m = v.Average();
            return Math.Sqrt(v.Sum(x => (x - m) * (x - m)) / (v.Count - 1));
        }

        // PQRST at each beat, baseline wander 0.3 Hz and white noise
        internal static short[] Ecg(IEnumerable<int> beats, int length, double noise = 8, int seed = 1)
        {
            var x = new double[length];
            foreach (int b in beats)
            {
                for (int i = Math.Max(0, b - 300); i < Math.Min(length, b + 500); i++)
                {
                    double t = i - b;
                    x[i] += 80 * G(t, -160, 25) - 60 * G(t, -25, 8) + 700 * G(t, 0, 9) - 120 * G(t, 25, 8) + 180 * G(t, 250, 45);
                }
            }
            return Finish(x, 100, noise, seed);
        }

        // pulse wave from each beat on: upstroke to the systolic peak at 120 ms, the reflected wave dT later,
        // and the slow run-off that ends at the next beat's foot
        internal static short[] Ppg(IEnumerable<int> beats, int length, int dT, int seed = 2)
        {
            var x = new double[length];
            foreach (int b in beats)
            {
                for (int i = b; i < Math.Min(length, b + 3000); i++)
                {
                    double t = i - b;
                    x[i] += 600 * (t < 120 ? G(t, 120, 45) : G(t, 120, 90)) + 300 * G(t, 120 + dT, 80)
                        + 250 * (1 - Math.Exp(-t / 40)) * Math.Exp(-t / 500);
                }
            }
            return Finish(x, 60, 3, seed);
        }

        internal static short[] Noise(int length, double sd, int seed = 3) => Finish(new double[length], 0, sd, seed);

        // what the board sends (10 samples a packet, packet counter 0–255) through the program's recorder
        internal static StreamRecorder Recorder(short[] signal)
        {
            var recorder = new StreamRecorder();
            for (int p = 0; p * 10 < signal.Length; p++)
            {
                recorder.AddSamples(signal.Skip(p * 10).Take(10).Select(v => (int)v).ToArray(), p % 256);
            }
            return recorder;
        }

        internal static BTRawData Record(short[] ecg, short[] ppg, string type = null)
        {
            return new BTRawData(Recorder(ecg), Recorder(ppg), type) { Placement = HRVPlacement.Hands };
        }

        private static double G(double t, double mu, double sigma) => Math.Exp(-(t - mu) * (t - mu) / (2 * sigma * sigma));

        private static short[] Finish(double[] x, double wander, double noise, int seed)
        {
            var rnd = new Random(seed);
            var y = new short[x.Length];
            for (int i = 0; i < x.Length; i++)
            {
                double n = Math.Sqrt(-2 * Math.Log(1 - rnd.NextDouble())) * Math.Cos(2 * Math.PI * rnd.NextDouble());
                y[i] = (short)Math.Round(x[i] + wander * Math.Sin(2 * Math.PI * 0.3 * i / 1000) + noise * n);
            }
            return y;
        }
    }
}
