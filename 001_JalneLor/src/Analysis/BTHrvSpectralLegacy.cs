/*
 * Computes segment spectral values like BTHrvSpectral, but on an 82 Hz resampled series with
 * 8192-point transforms, so each bin is 82 / 8192 ≈ 0.01 Hz. CreateSpectralData builds a
 * spectrogram from 2048-sample windows zero-padded to 8192 points and separately averages full
 * 8192-sample segments into a Welch-style PSD. The spectrogram's averaged columns then replace
 * bins 4–39 of that PSD. LF, HF and total power are summed from the result and stored on the
 * segment with the spectrogram.
 */
using MathNet.Filtering.Windowing;
using MathNet.Numerics.Interpolation;
using MathNet.Numerics.IntegralTransforms;
using JalneLor.DrawingTools;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;

namespace JalneLor.Analysis
{
    internal class BTHrvSpectralLegacy
    {
        /// <summary>
        /// Resampling rate in Hz; 8192 samples at 82 Hz cover about 100 seconds.
        /// </summary>
        private const double SamplingFrequency = 82;
        /// <summary>
        /// Transform length for both the PSD segments and the zero-padded spectrogram windows.
        /// </summary>
        private const int WindowsSize = 8192;
        /// <summary>
        /// Hop between PSD segments, so consecutive 8192-sample segments overlap by 6144 samples.
        /// </summary>
        private const int MiniWindowsSize = 2048;
        /// <summary>
        /// Hop between spectrogram windows, 256 samples or about 3.1 seconds.
        /// </summary>
        private const int MiniWindowOverlap = 256;
        private const int WindowOverlap = 2048;
        /// <summary>
        /// Bins kept per transform: 50 bins of about 0.01 Hz reach roughly 0.49 Hz.
        /// </summary>
        private const int FrequencyLimitCnt = 50;

        public static async Task CreateSpectralData(HrvSegment s)
        {
            List<HeartBeat> resampledHeartRate = s.HeartBeats;
            double[] X = new double[resampledHeartRate.Count];
            double[] Y = new double[resampledHeartRate.Count];
            double from = double.MaxValue;
            double to = double.MinValue;
            for (int i = 0; i < resampledHeartRate.Count; i++)
            {
                HeartBeat hb = resampledHeartRate[i];
                X[i] = hb.Position / 1000d;
                Y[i] = hb.Length;
                from = Math.Min(from, X[i]);
                to = Math.Max(to, X[i]);
            }
            var (interval, resampled) = ResampleAkimaFs(X, Y, from, to, SamplingFrequency);
            Helpers.Dump.DumpData(resampled);
            // There is no length check here: fewer than 2048 + 512 samples gives a spectrogram
            // with no rows, and psd then keeps its Welch values.
            var spcr = await CalculateSpectrogram(resampled);
            var psd = await CalculatePSDAsync(resampled, interval, SamplingFrequency);
            // Replaces bins 4–39 of the Welch PSD with the spectrogram's column averages; bins 0–3
            // and 40–49 keep the Welch values.
            GetPsdFromSpectrum(spcr, psd);

            double lf = 0, hf = 0;
            // Bands are plain bin sums without scaling by bin width: LF is bins 4–14 (about
            // 0.04–0.14 Hz) and HF is bins 15–39 (about 0.15–0.39 Hz). Total power sums all 50
            // bins.
            for (int i = 4; i < 15; i++) lf += psd[i];
            for (int i = 15; i < 40; i++) hf += psd[i];
            var lfhf = lf / hf;
            var tp = psd.Sum();

            s.HF = hf.EnsureNotNan();
            s.LF = lf.EnsureNotNan();
            s.TotalPower = tp.EnsureNotNan();
            s.Spectrum = psd.ToList();
            s.ThreasholdLFHF = 0.15; //arbitrary
            s.SetHeatMap(spcr);
        }

        /// <summary>
        /// Averages spectrogram columns into psd at index column + 4. An empty spectrogram returns
        /// at once, so no 0/0 average replaces existing values.
        /// </summary>
        private static void GetPsdFromSpectrum(double[,] spcr, double[] psd)
        {
            if (spcr.GetLength(0) == 0) return;
            for (int i = 4; i < (spcr.GetLength(1) + 4); i++)
            {
                psd[i] = 0;
            }

            for (int i = 0; i < spcr.GetLength(0); i++)
            {
                for (int k = 4; k < (spcr.GetLength(1) + 4); k++)
                {
                    psd[k] += spcr[i, k - 4];
                }
            }

            for (int i = 4; i < (spcr.GetLength(1) + 4); i++)
            {
                psd[i] /= spcr.GetLength(0);
            }
        }

        /// <summary>
        /// Returns one row per 2048-sample window, hop 256, in time order, keeping bins 4–39 (36
        /// columns). Rows = (length − 2048) / 256 − 1; for example, 4000 samples give 6 windows.
        /// Math.Max keeps the array size non-negative, and Parallel.For runs nothing when its upper
        /// bound is below zero.
        /// </summary>
        private static async Task<double[,]> CalculateSpectrogram(double[] resampled)
        {
            double[,] data = new double[Math.Max(0, (resampled.Length - 2048) / MiniWindowOverlap - 1), 36];
            double S = 0;
            MathNet.Filtering.Windowing.HammingWindow hW = new MathNet.Filtering.Windowing.HammingWindow
            {
                Width = 2048
            };
            hW.Precompute();
            ConcurrentBag<(double, double[])> spectrogram = new ConcurrentBag<(double, double[])>();

            // Energy of the 2048-point Hamming window, used to normalise the power.
            for (int j = 0; j < 2048; j++)
            {
                S += hW[j] * hW[j];
            }
            await Task.Run(() => Parallel.For(0, (resampled.Length - 2048) / MiniWindowOverlap - 1, x =>
            {
                double[] localPsd = new double[FrequencyLimitCnt];
                // The buffer is 8192 long but only its first 2048 entries are filled and the rest
                // stay zero, so the transform lands on the ≈ 0.01 Hz grid instead of 82 / 2048 ≈
                // 0.04 Hz.
                Complex[] localData = new Complex[WindowsSize];
                // Window x starts at sample x × 256 (mid − 1024).
                int mid = 1024 + x * MiniWindowOverlap;
                for (int l = 0; l < 2048; l++)
                    localData[l] = resampled[mid - 1024 + l] * hW[l];
                Fourier.Forward(localData, FourierOptions.NoScaling);
                for (int l = 0; l < FrequencyLimitCnt; l++)
                {
                    // One-sided density: the factor 2 folds in the negative frequencies, and
                    // dividing by sampling rate times window energy gives power per hertz.
                    localPsd[l] += 2 * (localData[l].Magnitude * localData[l].Magnitude) / (SamplingFrequency * S); // for each segment i 
                }
                spectrogram.Add((x, localPsd));
            }));

            int k = 0;
            // Sorting by window index restores time order, since the bag returns results in
            // arbitrary order.
            foreach(var bin in spectrogram.OrderBy(x=>x.Item1).Select(x=>x.Item2))
            {
                for (int l = 4; l < 40; l++)
                    data[k, l - 4] = bin[l];
                k++;
            }

            return data;
        }

        /// <summary>
        /// Welch-style average of one-sided densities over 8192-sample Hamming-windowed segments
        /// starting every 2048 samples. The segment count is (length − 8192) / 2048; for example,
        /// 20000 samples give 5 segments starting at 0, 2048, …, 8192. The mean does not depend on
        /// order, so the bag needs no sorting. With no segments, every bin is 0/0 before
        /// EnsureNotNan.
        /// </summary>
        private static async Task<double[]> CalculatePSDAsync(double[] resampled, double interval, double samplingFrequency)
        {
            double S = 0;
            MathNet.Filtering.Windowing.HammingWindow hW = new MathNet.Filtering.Windowing.HammingWindow
            {
                Width = WindowsSize
            };
            hW.Precompute();
            double[] psdFinal = new double[FrequencyLimitCnt];
            ConcurrentBag<double[]> psds = new();
            for (int i = 0; i < WindowsSize; i++) S += hW[i] * hW[i];
            await Task.Run(() => Parallel.For(0, (resampled.Length - WindowsSize) / MiniWindowsSize, x =>
            {
                double[] localPsd = new double[FrequencyLimitCnt];
                Complex[] localData = new Complex[WindowsSize];
                int mid = MiniWindowsSize * 2 + x * MiniWindowsSize;
                for (int l = 0; l < WindowsSize; l++)
                    localData[l] = (Complex)(resampled[mid - MiniWindowsSize * 2 + l] * hW[l]);
                Fourier.Forward(localData, FourierOptions.NoScaling);
                for (int l = 0; l < FrequencyLimitCnt; l++)
                {
                    localPsd[l] += 2 * (localData[l].Magnitude * localData[l].Magnitude) / (SamplingFrequency * S); // for each segment i 
                }
                psds.Add(localPsd);
            }));

            foreach (var psd in psds)
            {
                for (int l = 0; l < FrequencyLimitCnt; l++)
                {
                    psdFinal[l] += psd[l];
                }
            }
            for (int l = 0; l < FrequencyLimitCnt; l++)
            {
                psdFinal[l] /= psds.Count;
            }

            return psdFinal.Select(x => x.EnsureNotNan()).ToArray();
        }

        /// <summary>
        /// Resizes a spectrogram to x by y with Akima splines, frequency first, then time. Input
        /// columns are taken as 0.04 + i × 0.01 Hz, matching bins 4–39 on the ≈ 0.01 Hz grid.
        /// Output columns span 0.36 Hz from 0.04 Hz, and output row j samples input row position j
        /// × rows / x.
        /// </summary>
        internal static double[,] Interpolate(double[,] input, int x, int y)
        {
            double[,] xArr = new double[input.GetLength(0), y];
            double[,] newMatrix = new double[x, y];

            double[] yArr = new double[input.GetLength(1)];
            double[] yArr2 = new double[input.GetLength(1)];
            
            for (int i = 0; i < yArr2.Length; i++)
            {
                yArr2[i] = 0.04 + i * 0.01; //centered
            }

            for (int i = 0; i < input.GetLength(0); i++)
            {
                for (int j = 0; j < yArr.Length; j++)
                {
                    yArr[j] = input[i, j];
                }

                CubicSpline cs = CubicSpline.InterpolateAkimaSorted(yArr2, yArr);

                double step = (36 * 0.01) / y;
                for (int j = 0; j < y; j++)
                {
                    xArr[i, j] = cs.Interpolate(0.04 + j * step);
                }
            }

            yArr = new double[input.GetLength(0)];
            yArr2 = new double[input.GetLength(0)];
            for (int i = 0; i < yArr2.Length; i++)
            {
                yArr2[i] = i;
            }
            for (int i = 0; i < y; i++)
            {
                //call input matrix, xArr results of the column-wise interpolation
                //get the values of a column and do a cubic spline interpolation
                //perform a row-wise
                //xArr var is a new matrix with the size of the input matrix
                //x,y are the desired size of the new matrix
                for (int j = 0; j < yArr.Length; j++)
                {
                    yArr[j] = xArr[j, i];
                }

                CubicSpline cs = CubicSpline.InterpolateAkimaSorted(yArr2, yArr);
                double step = ((double)yArr2.Length / (double)x);
                for (int j = 0; j < x; j++)
                {
                    newMatrix[j, i] = cs.Interpolate(j * step);
                }
            }
            return newMatrix;
        }

        /// <summary>
        /// Sequential form of the Welch average: i is the segment start plus 4096, stepping by 2048
        /// while i &lt; length − 4096, so each segment reads up to i + 4095. For 20000 samples, i
        /// runs 4096, 6144, …, 14336, giving 6 segments. dataIn is reused, with every element
        /// overwritten before each transform.
        /// </summary>
        private static double[] CalculatePSD(double[] resampled, double interval, double samplingFrequency)
        {
            double S = 0;
            double[] psd = new double[FrequencyLimitCnt];
            Complex[] dataIn = new Complex[WindowsSize];
            MathNet.Filtering.Windowing.HammingWindow hW = new MathNet.Filtering.Windowing.HammingWindow
            {
                Width = WindowsSize
            };
            hW.Precompute();
            for (int i = 0; i < WindowsSize; i++) S += hW[i] * hW[i];
            int count = 0;
            for (int i = MiniWindowsSize * 2; i < resampled.Length - MiniWindowsSize * 2; i += MiniWindowsSize)
            {
                for (int j = 0; j < WindowsSize; j++)
                    dataIn[j] = (Complex)(resampled[i - MiniWindowsSize * 2 + j] * hW[j]);
                Fourier.Forward(dataIn, FourierOptions.NoScaling);
                for (int j = 0; j < FrequencyLimitCnt; j++)
                {
                    psd[j] += 2 * (dataIn[j].Magnitude * dataIn[j].Magnitude) / (SamplingFrequency * S); // for each segment i 
                }
                count++;
            }
            for (int j = 0; j < FrequencyLimitCnt; j++)
            {
                psd[j] = psd[j] / count;
            }
            return psd.Select(x => x.EnsureNotNan()).ToArray();
        }

        /// <summary>
        /// Same resampling as BTHrvSpectral with an 82 Hz default: dx = 1 / 82 ≈ 0.0122 s, and the
        /// mean is removed so bin 0 carries no offset.
        /// </summary>
        public static (double, double[]) ResampleAkimaFs(double[] X, double[] Y, double from, double to, double fs = 82)
        {
            CubicSpline cs_pre = CubicSpline.InterpolateAkimaSorted(X, Y);
            List<double> ordinateInterpolated = new List<double>();
            double size = (to - from) * fs; //82
            double dx = (to - from) / size;
            double mean = 0;
            for (double nx = from; nx <= to; nx = nx + dx)
            {
                double item = cs_pre.Interpolate(nx);
                ordinateInterpolated.Add(item);
                mean += item;
            }
            mean /= ordinateInterpolated.Count;
            for (int i = 0; i < ordinateInterpolated.Count; i++) ordinateInterpolated[i] -= mean;
            return (dx, ordinateInterpolated.ToArray());
        }

        /// <summary>
        /// Resamples to a fixed count instead of a rate: dx = (to − from) / dataPoints, giving
        /// about dataPoints + 1 samples depending on floating-point accumulation. Unlike
        /// ResampleAkimaFs, the mean is kept.
        /// </summary>
        public static (double, double[]) ResampleAkimaNp(double[] X, double[] Y, double from, double to, int dataPoints = 8192)
        {
            CubicSpline cs_pre = CubicSpline.InterpolateAkimaSorted(X, Y);
            List<double> ordinateInterpolated = new List<double>();
            double size = dataPoints;
            double dx = (to - from) / size;
            for (double nx = from; nx <= to; nx = nx + dx)
            {
                double item = cs_pre.Interpolate(nx);
                ordinateInterpolated.Add(item);
            }

            return (dx, ordinateInterpolated.ToArray());
        }
    }
}
