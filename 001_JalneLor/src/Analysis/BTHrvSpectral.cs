/*
 * Turns a segment's beat series into frequency-domain HRV values. CreateSpectralData resamples
 * beat lengths onto an even 4 Hz grid with an Akima spline and removes the mean.
 * CalculateSpectrogram then cuts the series into overlapping 256-sample windows and detrends,
 * tapers and transforms each one in parallel. The per-window spectra are averaged into a PSD, and
 * its bands are summed and scaled by the bin width to give VLF, LF, HF and total power. Those
 * values and the spectrogram are written back onto the segment, where Interpolate and
 * GetSpectrogram can later reshape the spectrogram for drawing.
 */
using MathNet.Filtering.Windowing;
using MathNet.Numerics.Distributions;
using MathNet.Numerics.IntegralTransforms;
using MathNet.Numerics.Interpolation;
using JalneLor.Analysis;
using JalneLor.DrawingTools;
using JalneLor.Helpers;
using JalneLor.ReportsV2.Trendy;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Linq;
using System.Numerics;
using System.Runtime;
using System.Threading.Tasks;
using System.Transactions;
using System.Xml.Linq;

namespace JalneLor.Analysis
{
    internal class BTHrvSpectral
    {
        /// <summary>
        /// Resampling rate in Hz; with 256-point windows each bin is 4 / 256 = 0.015625 Hz wide,
        /// the value of FrqStep.
        /// </summary>
        private const double SamplingFrequency = 4;
        /// <summary>
        /// Samples per analysis window: 256 samples at 4 Hz span 64 seconds.
        /// </summary>
        private const int WindowsSize = 256;
        /// <summary>
        /// Used as the hop between successive window starts, 20 samples or 5 seconds, so
        /// neighbouring windows share 236 samples.
        /// </summary>
        private const int WindowOverlap = 20;  
        /// <summary>
        /// Bins kept per window, half of the 256-point transform; also the offset between a
        /// window's start and its mid value.
        /// </summary>
        private const int FrequencyLimitCnt = 128;
        /// <summary>
        /// Band limits as bin indices: bin 4 is 0.0625 Hz, bin 10 is 0.15625 Hz and bin 25 is
        /// 0.390625 Hz, so LF takes bins 4–9 and HF bins 10–25.
        /// </summary>
        public const int IdxLF = 4;
        public const int IdxLFHF = 10;
        public const int IdxHF = 25;
        /// <summary>
        /// Columns kept per spectrogram row, bins 4 through 25 inclusive: 25 − 4 + 1 = 22.
        /// </summary>
        public const int FrqDataLen = IdxHF - IdxLF + 1;
        public const double FrqStep = 0.015625;

        public static async Task CreateSpectralData(HrvSegment s)
        {
            List<HeartBeat> resampledHeartRate = s.HeartBeats;
            double[] X = new double[resampledHeartRate.Count];
            double[] Y = new double[resampledHeartRate.Count];
            double from = double.MaxValue;
            double to = double.MinValue;
            // Positions are scaled by 1/1000 so X is in seconds for the 4 Hz grid; from and to end
            // as the earliest and latest times, and the sorted spline below needs X ascending.
            for (int i = 0; i < resampledHeartRate.Count; i++)
            {
                HeartBeat hb = resampledHeartRate[i];
                X[i] = hb.Position / 1000d;
                Y[i] = hb.Length;
                from = Math.Min(from, X[i]);
                to = Math.Max(to, X[i]);
            }
            var (interval, resampled) = ResampleAkimaFs(X, Y, from, to, SamplingFrequency);
            Dump.DumpData(resampled);
            // At 4 Hz, segments with fewer than 384 samples (96 s) get no spectral values. At
            // exactly 384 samples the spectrogram has (384 − 256) / 20 − 1 = 5 windows, so the
            // averages below always have rows to divide by.
            if (resampled.Length < WindowsSize * 1.5) return; //no data, not meet conditions
            var (spcr, vlf) = await CalculateSpectrogram(resampled);
            var psd = new double[FrequencyLimitCnt];
            var psdVLF = new double[5];
            // psd receives bins 4–25 from the averaged spectrogram and its other entries stay
            // zero; psdVLF receives bins 0–3, and its fifth entry stays zero.
            GetPsdFromSpectrum(spcr, psd);
            GetPsdFromSpectrumVLF(vlf, psdVLF);
            Dump.DumpData(psd);

            double lf = 0, hf = 0, vlfV = 0;
            // VLF takes bins 1–3 (0.015625–0.046875 Hz), leaving out the DC bin 0; multiplying
            // each band sum by FrqStep turns densities into an area by the rectangle rule.
            for (int i = 1; i < 4; i++) vlfV += psdVLF[i];
            for (int i = IdxLF; i < IdxLFHF; i++) lf += psd[i];
            for (int i = IdxLFHF; i <= IdxHF; i++) hf += psd[i];
            lf *= FrqStep;
            hf *= FrqStep;
            vlfV *= FrqStep;
            var lfhf = lf / hf;
            // Only bins 4–25 of psd are nonzero, so total power here equals lf + hf.
            var tp = psd.Sum() * FrqStep;

            s.HF = hf.EnsureNotNan();
            s.LF = lf.EnsureNotNan();
            s.VLF = vlfV.EnsureNotNan();
            s.TotalPower = tp.EnsureNotNan();
            s.Spectrum = psd.ToList();
            s.ThreasholdLFHF = 0.15; //arbitrary
            s.SetHeatMap(spcr);
        }

        /// <summary>
        /// Returns one row per window in time order: the first matrix holds bins 4–25, and the
        /// second holds bins 0–3 in its first four columns. The row count is (length − 256) / 20 −
        /// 1 with integer division; for example, 400 samples give 6 windows starting at 0, 20, …,
        /// 100.
        /// </summary>
        private static async Task<(double[,], double[,])> CalculateSpectrogram(double[] resampled)
        {
            double[,] data = new double[(resampled.Length - WindowsSize) / WindowOverlap - 1, FrqDataLen];
            double[,] dataVLF = new double[(resampled.Length - WindowsSize) / WindowOverlap - 1, 5];
            double[] wX = new double[WindowsSize];
            double S = 0;
            MathNet.Filtering.Windowing.HammingWindow hW = new MathNet.Filtering.Windowing.HammingWindow
            {
                Width = WindowsSize
            };
            hW.Precompute();
            ConcurrentBag<(double, double[])> spectrogram = new ConcurrentBag<(double, double[])>();

            // wX is the sample index 0–255 used as the x-axis of the line fit; S first collects
            // the window energy, the sum of squared Hamming weights.
            for (int j = 0; j < WindowsSize; j++)
            {
                wX[j] = j;
                S += hW[j] * hW[j];
            }
            // Each bin's squared magnitude is later multiplied by this factor, which divides out
            // the window energy.
            S = 0.514 / S; //normalize
            // Task.Run keeps the parallel loop off the caller's thread. Each iteration allocates
            // its own buffers and only reads the shared input, wX and hW. Results carry their
            // window index because the bag returns them in arbitrary order.
            await Task.Run(() => Parallel.For(0, (resampled.Length - WindowsSize) / WindowOverlap - 1, x =>
            {
                double[] localPsd = new double[FrequencyLimitCnt];
                double[] localWindow = new double[WindowsSize];
                Complex[] localData = new Complex[WindowsSize];
                // mid − 128 is the window start, x × 20, so the window covers samples x × 20
                // through x × 20 + 255.
                int mid = FrequencyLimitCnt + x * WindowOverlap;
                //Linear detrend, examples in any science:
                //https://mathworld.wolfram.com/LeastSquaresFittingPerpendicularOffsets.html
                for (int l = 0; l < WindowsSize; l++) localWindow[l] = resampled[mid - FrequencyLimitCnt + l];
                // Fit.Line returns intercept A and slope B; subtracting that line removes the
                // drift within the window before the Hamming taper, keeping it out of the lowest
                // bins.
                var (A, B) = MathNet.Numerics.Fit.Line(wX, localWindow);
                for (int l = 0; l < WindowsSize; l++)
                    localData[l] = (resampled[mid - FrequencyLimitCnt + l] - (l * B + A)) * hW[l];
                // Unscaled forward transform; bin l corresponds to l × 0.015625 Hz.
                Fourier.Forward(localData, FourierOptions.NoScaling);
                for (int l = 0; l < FrequencyLimitCnt; l++)
                {
                    localPsd[l] += (localData[l].Magnitude * localData[l].Magnitude) * S; // for each segment i 
                }
                spectrogram.Add((x, localPsd));
            }));

            int k = 0;
            // Sorting by window index restores time order, so output row k is the k-th window.
            foreach(var bin in spectrogram.OrderBy(x=>x.Item1).Select(x=>x.Item2))
            {
                for (int l = IdxLF; l <= IdxHF; l++)
                    data[k, l - IdxLF] = bin[l];
                for (int i = 0; i < IdxLF; i++)
                    dataVLF[k, i] = bin[i];
                k++;
            }
            return (data, dataVLF);
        }

        /// <summary>
        /// Averages each column over all rows into psd at index column + 4, lining results up with
        /// FFT bin numbers; entries outside 4–25 are left as they were. With zero rows each average
        /// would be 0/0.
        /// </summary>
        private static void GetPsdFromSpectrum(double[,] spcr, double[] psd)
        {
            for (int i = IdxLF; i < (spcr.GetLength(1) + IdxLF); i++)
            {
                psd[i] = 0;
            }

            for (int i = 0; i < spcr.GetLength(0); i++)
            {
                for (int k = IdxLF; k < (spcr.GetLength(1) + IdxLF); k++)
                {
                    psd[k] += spcr[i, k - IdxLF];
                }
            }

            for (int i = IdxLF; i < (spcr.GetLength(1) + IdxLF); i++)
            {
                psd[i] /= spcr.GetLength(0);
            }
        }

        /// <summary>
        /// Same column averaging for the VLF matrix without an offset, so column c lands at index
        /// c.
        /// </summary>
        private static void GetPsdFromSpectrumVLF(double[,] spcr, double[] psd)
        {
            for (int i = 0; i < spcr.GetLength(1); i++)
            {
                psd[i] = 0;
            }

            for (int i = 0; i < spcr.GetLength(0); i++)
            {
                for (int k = 0; k < spcr.GetLength(1); k++)
                {
                    psd[k] += spcr[i, k];
                }
            }

            for (int i = 0; i < spcr.GetLength(1); i++)
            {
                psd[i] /= spcr.GetLength(0);
            }
        }

        /// <summary>
        /// Resizes a spectrogram to x rows by y columns with Akima splines, first across frequency
        /// within each row, then across time within each new column. Input columns are taken as bin
        /// centres 0.0625 + i × FrqStep. The y output columns start at 0.0625 Hz and span 21 ×
        /// FrqStep, so with y = 21 they fall exactly on the first 21 input bins.
        /// </summary>
        internal static double[,] Interpolate(double[,] input, int x, int y)
        {
            double[,] xArr = new double[input.GetLength(0), y];
            double[,] newMatrix = new double[x, y];

            double[] yArr = new double[input.GetLength(1)];
            double[] yArr2 = new double[input.GetLength(1)];
            
            for (int i = 0; i < yArr2.Length; i++)
            {
                yArr2[i] = 0.0625 + i * FrqStep; //centered
            }

            for (int i = 0; i < input.GetLength(0); i++)
            {
                for (int j = 0; j < yArr.Length; j++)
                {
                    yArr[j] = input[i, j];
                }

                CubicSpline cs = CubicSpline.InterpolateAkimaSorted(yArr2, yArr);

                double step = (21 * FrqStep) / y;
                for (int j = 0; j < y; j++)
                {
                    xArr[i, j] = cs.Interpolate(0.0625 + j * step);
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
                // Output row j is sampled at input row position j × rows / x; for 10 rows and x =
                // 20 that is 0, 0.5, …, 9.5, so the last positions lie past the final input row.
                double step = ((double)yArr2.Length / (double)x);
                for (int j = 0; j < x; j++)
                {
                    newMatrix[j, i] = cs.Interpolate(j * step);
                }
            }
            return newMatrix;
        }

        /// <summary>
        /// Samples the spline through (X, Y) every 1 / fs between from and to, then subtracts the
        /// mean. For example, from 0 to 100 at 4 Hz gives dx = 0.25 and about 401 samples, the
        /// exact count depending on floating-point accumulation in nx. If from equals to, dx is 0/0
        /// = NaN and the loop yields only the sample at from.
        /// </summary>
        public static (double, double[]) ResampleAkimaFs(double[] X, double[] Y, double from, double to, double fs = 4)
        {
            CubicSpline cs_pre = CubicSpline.InterpolateAkimaSorted(X, Y);
            List<double> ordinateInterpolated = new List<double>();
            double size = (to - from) * fs;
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
        /// Builds stacked area points for plotting. For each spectrogram row, LF (columns 0–5, bins
        /// 4–9) and HF (columns 6–21, bins 10–25) are summed and scaled by FrqStep; LF spans 0 to
        /// lf and HF is stacked from lf to lf + hf. Null data gives a pair of nulls.
        /// </summary>
        internal static (AreaPoint[] Lf, AreaPoint[] Hf) GetSpectrogram(double[,] data, HrvSegment s)
        {
            if(data != null)
            {
                AreaPoint[] lf = new AreaPoint[data.GetLength(0)];
                AreaPoint[] hf = new AreaPoint[data.GetLength(0)];
                double minX = s.HeartBeats.First().Position / 1000d;
                double maxX = s.HeartBeats.Last().Position / 1000d;
                for (int i = 0; i < data.GetLength(0); i++)
                {
                    double lfV = 0, hfV = 0;
                    for (int l = IdxLF; l < IdxLFHF; l++) lfV += data[i, l - IdxLF];
                    for (int l = IdxLFHF; l <= IdxHF; l++) hfV += data[i, l - IdxLF];
                    lfV *= FrqStep;
                    hfV *= FrqStep;
                    // Rows are spread evenly from the first to the last heartbeat time; with 5
                    // rows, row 2 gets err = 2 / 4 = 0.5, the midpoint.
                    double err = (double)i / (double)(data.GetLength(0) - 1);
                    double time = (maxX - minX) * err + minX;
                    lf[i] = new AreaPoint
                    {
                        Y = 0,
                        Y2 = lfV,
                        X = time,
                        X2 = time
                    };
                    hf[i] = new AreaPoint
                    {
                        Y = lfV,
                        Y2 = hfV + lfV,
                        X = time,
                        X2 = time
                    };
                }
                return (lf, hf);
            }
            return (null, null);
        }
    }
}
