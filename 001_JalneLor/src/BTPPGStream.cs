/*
 * Holds a sampled signal in three parallel arrays (raw input, filtered output and an FFT work
 * buffer) together with values derived from it. CopyDataInterpolated or CopyDataSimple must run
 * first to size and fill the arrays. FilterDataAsync then band-passes the signal through the FFT
 * and sets filteredData, EBC, Min, Max and Average. Subclasses read Data in GetIntervals. The base
 * GetIntervals and AnalyzeEcg return an empty list and null, which sends the HRV code down its
 * interval fallback path.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using JalneLor.Analysis.Ecg;
using JalneLor.Device;

namespace JalneLor.Analysis
{
    internal abstract class BTStream
    {
        public double EBC => ebc;
        public double Min => min;
        public double Max => max;
        public double Average => average;
        public double[] Data => filteredData;
        public BTRawData RawData => rawData;
        /// <summary>
        /// Length is 0 until one of the copy methods has run.
        /// </summary>
        protected int Length
        {
            get
            {
                if (inputData != null)
                {
                    return inputData.Length;
                }

                return 0;
            }
        }
        protected BTRawData rawData;

        protected double[] inputData;
        protected double[] filteredData;
        protected Complex[] complexData;

        protected bool isTooDamaged = false;
        protected double average;
        protected double ebc;
        protected double min = double.MaxValue;
        protected double max = double.MinValue;

        protected BTStream(BTRawData rawData)
        {
            this.rawData = rawData;
        }

        /// <summary>
        /// Used when no packet counters exist; every sample is divided by 2047.0 and written to all
        /// three arrays. counters is not read.
        /// </summary>
        protected async Task CopyDataSimple(List<short> packets, List<int> counters)
        {
            await Task.Run(() =>
            {
                inputData = new double[packets.Count];
                filteredData = new double[packets.Count];
                complexData = new Complex[packets.Count];

                for (int i = 0; i < packets.Count; i++)
                {
                    complexData[i] = inputData[i] = filteredData[i] = packets[i] / 2047.0;
                }
            });
        }

        /// <summary>
        /// Packets hold 10 samples each, and counters[i] belongs to samples 10*i to 10*i+9.
        /// Counters wrap from 255 to 0. Missing packets are filled from an Akima spline through the
        /// ten samples before and the ten after the gap. The first packet serves only as an anchor;
        /// its own samples are never appended.
        /// </summary>
        internal async Task CopyDataInterpolated(List<short> packets, List<int> counters)
        {
            double[] X = new double[20];
            double[] Y = new double[20];

            if (counters == null || counters.Count == 0)
            {
                await CopyDataSimple(packets, counters);
                return;
            }

            await Task.Run(() =>
            {
                List<double> inputData = new List<double>();

                int prev = counters[0];

                for (int i = 1; i < counters.Count; i++)
                {
                    int current = counters[i];

                    // 255 followed by 0 is a normal step. For prev 10 and current 13, fill is 2.
                    // Across the wrap, prev 250 and current 3 give 255 - 250 + 3 = 8. More than 30
                    // missing packets marks the stream as too damaged, but the gap is still
                    // filled.
                    if (!(current == 0 && prev == 255) && current != prev + 1)
                    {
                        int fill = current > prev ? (current - prev - 1) : (255 - prev + current);
                        if (fill > 30)
                        {
                            isTooDamaged = true;
                        }

                        for (int j = 0; j < 10; j++)
                        {
                            X[j] = j;
                        }

                        for (int j = 10; j < 20; j++)
                        {
                            // The second anchor packet sits after fill * 10 empty positions, so
                            // interpolating at 10 to fill * 10 + 9 covers exactly the missing
                            // samples.
                            X[j] = j + fill * 10;
                        }

                        for (int j = 0; j < 10; j++)
                        {
                            Y[j] = packets[(i - 1) * 10 + j] / 2047.0;
                        }

                        for (int j = 0; j < 10; j++)
                        {
                            Y[j + 10] = packets[i * 10 + j] / 2047.0;
                        }

                        var interpol = MathNet.Numerics.Interpolation.CubicSpline.InterpolateAkimaSorted(X, Y);

                        for (int j = 0; j < fill * 10; j++)
                        {
                            inputData.Add(interpol.Interpolate(j + 10));
                        }
                    }

                    for (int j = 0; j < 10; j++)
                    {
                        inputData.Add(packets[i * 10 + j] / 2047.0);
                    }

                    prev = current;
                }

                this.inputData = new double[inputData.Count];
                this.filteredData = new double[inputData.Count];
                this.complexData = new Complex[inputData.Count];

                for (int i = 0; i < inputData.Count; i++)
                {
                    complexData[i] = this.inputData[i] = this.filteredData[i] = inputData[i];
                }
            });
        }

        internal async Task FilterDataAsync(double low, double high)
        {
            await Task.Run(() =>
            {
                FilterData(low, high);
            });
        }

        /// <summary>
        /// Removes the mean, applies a Hamming window and band-passes by zeroing FFT bins outside
        /// low to high. After the inverse transform it undoes the window. Bin i is treated as
        /// frequency i * 1000 / Length, so 60000 samples put bin 30 at 0.5. Before zeroing, the
        /// largest bin between 0.1 and 0.5 is recorded and EBC becomes its reciprocal, so a peak at
        /// 0.25 gives 4.
        /// </summary>
        private void FilterData(double low, double high)
        {
            var window = new MathNet.Filtering.Windowing.HammingWindow { Width = Length };
            window.Precompute();

            var avg = inputData.Average();
            for (int i = 0; i < inputData.Length; i++)
            {
                complexData[i] = (inputData[i] - avg) * window[i];
            }

            MathNet.Numerics.IntegralTransforms.Fourier.Forward(complexData, MathNet.Numerics.IntegralTransforms.FourierOptions.Matlab);

            double iebc = 0;
            double maxmagn = 0;
            for (int i = 0; i < Length / 2; i++)
            {
                var actual = i * 1000.0 / Length;

                if (complexData[i].Magnitude > maxmagn && actual < 0.5 && actual > 0.1)
                {
                    maxmagn = complexData[i].Magnitude;
                    iebc = actual;
                }

                if (actual < low || actual > high)
                {
                    // The mirror bin (Length - i) % Length is cleared too, which keeps the
                    // spectrum conjugate-symmetric so the inverse stays real. i = 0 maps to
                    // itself.
                    complexData[i] = complexData[(Length - i) % Length] = 0;
                }
            }

            ebc = iebc > 0 ? 1.0 / iebc : 0; // plochý záznam nemá dýchací složku (∞ nejde uložit)

            MathNet.Numerics.IntegralTransforms.Fourier.Inverse(complexData, MathNet.Numerics.IntegralTransforms.FourierOptions.Matlab);

            // Dividing by the window restores the amplitude that was tapered before the transform.
            // Min, Max and Average are gathered here, so they describe the filtered signal.
            for (int i = 0; i < Length; i++)
            {
                filteredData[i] = (float)complexData[i].Real * (1 / window[i]);
                max = Math.Max(max, filteredData[i]);
                min = Math.Min(min, filteredData[i]);
                average += filteredData[i];
            }

            average /= Length;
        }

        public virtual async Task<List<HrvPoint>> GetIntervals()
        {
            return new List<HrvPoint>();
        }

        public virtual Task<EcgAnalysisResult?> AnalyzeEcg()
        {
            return Task.FromResult<EcgAnalysisResult?>(null);
        }
    }
}
