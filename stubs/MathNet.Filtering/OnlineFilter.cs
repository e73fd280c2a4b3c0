// Stands in for MathNet.Filtering.OnlineFilter (package not served): FIR filters of order + 1 taps designed from the
// truncated ideal (sinc) response without a window, applied sample by sample over the last order + 1 input samples.
using System;

namespace MathNet.Filtering
{
    public class OnlineFilter
    {
        private readonly double[] coefficients;
        private readonly double[] history;
        private int position;

        private OnlineFilter(double[] coefficients)
        {
            this.coefficients = coefficients;
            history = new double[coefficients.Length];
        }

        /// <summary>Ideal highpass: a unit impulse minus the lowpass at the cutoff.</summary>
        public static OnlineFilter CreateHighpass(ImpulseResponse mode, double sampleRate, double cutoffRate, int order)
        {
            var h = Lowpass(sampleRate, cutoffRate, order);
            for (int i = 0; i < h.Length; i++)
            {
                h[i] = -h[i];
            }
            h[order / 2] += 1;
            return new OnlineFilter(h);
        }

        /// <summary>Ideal bandpass: the lowpass at the upper cutoff minus the lowpass at the lower one.</summary>
        public static OnlineFilter CreateBandpass(ImpulseResponse mode, double sampleRate, double cutoffLowRate, double cutoffHighRate, int order = 64)
        {
            var h = Lowpass(sampleRate, cutoffHighRate, order);
            var low = Lowpass(sampleRate, cutoffLowRate, order);
            for (int i = 0; i < h.Length; i++)
            {
                h[i] -= low[i];
            }
            return new OnlineFilter(h);
        }

        /// <summary>Filters one sample: the taps times the newest order + 1 samples, newest first.</summary>
        public double ProcessSample(double sample)
        {
            history[position] = sample;
            double sum = 0;
            int j = position;
            for (int i = 0; i < coefficients.Length; i++)
            {
                sum += coefficients[i] * history[j];
                j = j == 0 ? history.Length - 1 : j - 1;
            }
            position = (position + 1) % history.Length;
            return sum;
        }

        /// <summary>Ideal lowpass h[k] = 2 fc sinc(2 fc (k - order / 2)), fc relative to the sample rate.</summary>
        private static double[] Lowpass(double sampleRate, double cutoffRate, int order)
        {
            double fc = cutoffRate / sampleRate;
            var h = new double[order + 1];
            for (int k = 0; k <= order; k++)
            {
                double t = k - order / 2;
                h[k] = t == 0 ? 2 * fc : Math.Sin(2 * Math.PI * fc * t) / (Math.PI * t);
            }
            return h;
        }
    }
}
