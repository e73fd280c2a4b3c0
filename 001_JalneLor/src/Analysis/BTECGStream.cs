using MathNet.Numerics.LinearAlgebra.Double;
using MathNet.Numerics.LinearAlgebra.Factorization;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion.Internal;
using JalneLor.Analysis.Ecg;
using JalneLor.Device;
using JalneLor.Model;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace JalneLor.Analysis
{
    class BTECGStream : BTStream
    {
        const int BigWindowSize = 4000; // 2 segundos * 2000 sps
        const int SmallWindowSize = 200; // 0.1 segundos * 2000 sps
        const int CoolOffIntervalBase = 300; // 0.15 segundo * 2000 sps
        const int PatritionSize = 16384;  // division data processing in chunks
        const double IgnoreLeadTrailPercent = 0.075;
        const double PeakAcceptThreshold = 0.02; // No detectar picos por debajo del 2 por ciento del valor máximo.

        public EcgAnalysisResult LastEcgAnalysis { get; private set; }

        public BTECGStream(BTRawData rawData): base(rawData) {  }

        /// <summary>
        /// When <c>true</c>, <see cref="AnalyzeEcg"/> is skipped and only the
        /// legacy threshold QRS detector is used.
        /// </summary>
        internal static bool UseLegacyEngine
        {
            get
            {
                try { return string.Equals(DBSettings.GetKey("ECG_ENGINE"), "legacy", StringComparison.OrdinalIgnoreCase); }
                catch { return false; }
            }
        }

        public override Task<EcgAnalysisResult> AnalyzeEcg()
        {
            if (inputData == null || inputData.Length < BigWindowSize || UseLegacyEngine)
                return Task.FromResult<EcgAnalysisResult>(null);

            return Task.Run(() =>
            {
                double[] signalMv = new double[inputData.Length];
                for (int i = 0; i < signalMv.Length; i++)
                    signalMv[i] = inputData[i] * EcgAnalysis.MaxAdc;

                bool inhibit = rawData.Type?.StartsWith("EW") ?? false;

                LastEcgAnalysis = EcgAnalysis.Analyze(
                    signalMv,
                    ewing: inhibit,
                    rawData.GetAdditions(),
                    rawData.GetRemovals());

                return LastEcgAnalysis;
            });
        }

        public override async Task<List<HrvPoint>> GetIntervals()
        {
            ConcurrentBag<HrvPoint> hrvBag = new ConcurrentBag<HrvPoint>(); // keep track of time location and length of each cycle

            await Task.Run(() =>
            {
                GetIntervalsECG(-1, hrvBag);
            });
            return hrvBag.OrderBy(x => x.position).ToList();
        }

        private void GetIntervalsECG(int patrition, ConcurrentBag<HrvPoint> hrvBag)
        {
            int coolOffInterval = CoolOffIntervalBase;
            int from = patrition * PatritionSize;
            int to = from + PatritionSize;
            bool inhibit = rawData.Type?.StartsWith("EW") ?? false;

            if (patrition < 0)
            {
                from = 0;
                to = Length - 1;
            }

            // Empieza código de QRS detection clásico

            // El código utilizado para detectar los QRS utiliza un enfoque elementar de umbral basado en la
            // magnitud del valor, y detectando la zona con más concentración de valor. SI el filtro ha sido
            // ejecutado previamente, y primero hay que invertir la señal en caso de que el mayor pico de
            // ordenada sea negativo.

            double rightMax = double.MinValue;
            double rightMin = double.MaxValue;
            double leftAverage = 0;
            double max = 0;
            double min = 0;
            double[] tempArray = new double[Data.Length];

            for (int i = from; i < to; i++)
            {
                double y = Data[i];
                rightMax = Math.Max(rightMax, y);
                rightMin = Math.Min(rightMin, y);
                leftAverage += y;
                tempArray[i] = y;
            }
            leftAverage /= Data.Length;

            Array.Sort(tempArray);
            max = tempArray[(int)(Data.Length * PeakAcceptThreshold)];
            min = tempArray[(int)(Data.Length * 98 / 100)];

            if (Math.Abs(leftAverage - max) > Math.Abs(leftAverage - min))
            {
                for (int i = from; i < to; i++)
                    Data[i] = -Data[i];
            }

            // Determinar donde detectamos los picos
            int ini = inhibit ? 500 : (int)(Length * IgnoreLeadTrailPercent);
            int end = Length - ini;

            Span<double> slice = null;
            Span<double> slices = null;
            double Lmax = double.MinValue;
            double Lmin = double.MaxValue;
            double LRMSstd = double.MaxValue;
            double Laverage = 0;
            double Lmax2 = 0;
            double Lmin2 = 0;
            int lastCoolOffDetection = -1000;
            double[] tempArray2 = new double[BigWindowSize];

            for (int i = Math.Max(ini, from); i < Math.Min(Math.Min(Length, to), end); i++)
            {
                if (hrvBag.Count > 10)
                    coolOffInterval = (int)(hrvBag.TakeLast(10).Median(x => x.length) * 0.66);    // If suddenly there is a burst of split detections to mitigate it
                                                                                                  // look for only 2/3rds at least of the mean interval between the even amount of beats.
                if (slice == null || i % 256 == 0)
                {

                    slice = new Span<double>(Data, Math.Min(Math.Max((i - 2000), ini), Length - BigWindowSize - 2), Math.Min(BigWindowSize, Data.Count() / 2));
                    int z = 0;
                    foreach (double sample in slice)
                    {
                        Lmax = Math.Max(Lmax, sample);
                        Lmin = Math.Min(Lmin, sample);
                        Laverage += sample;
                        tempArray2[z++] = sample;
                    }

                    Laverage /= slice.Length;
                    Array.Sort(tempArray2);
                    Lmax2 = tempArray2[(int)(slice.Length * PeakAcceptThreshold)];
                    Lmin2 = tempArray2[(int)(slice.Length * 98 / 100)];
                    LRMSstd = Math.Abs(Lmin2 - Lmax2) / 2.5;
                }

                double max2 = double.MinValue;
                double min2 = double.MaxValue;
                slices = new Span<double>(Data, i - 100, SmallWindowSize);

                foreach (double sample in slices)
                {
                    max2 = Math.Max(max2, sample);
                    min2 = Math.Min(min2, sample);
                }

                double currValue = Data[i];
                double nextValue = Data[i + 1];


                if (currValue == max2 &&                                 // Encontrar pico local
                    nextValue < currValue &&
                    currValue > Lmax2 &&                             // Si es significativamente mayor que los valores más grandes del resto de la señal
                    i - lastCoolOffDetection > coolOffInterval &&    // Parece que se estan dando detecciones duplicadas - Mitigar!
                    Math.Abs(currValue - Data[i - 100]) > LRMSstd && // Distancia mínima sobre el máximo local, para asegurar que no atama cualquier cosa
                    Math.Abs(currValue - Data[i + 100]) > LRMSstd &&
                    currValue > Data[i - 50] + LRMSstd &&
                    currValue > Data[i + 50] + LRMSstd
                    )
                {
                    int closestLocalMin = i;
                    for (; Data[closestLocalMin] == Data[closestLocalMin - 1]; closestLocalMin--) ; // normalizar filtro, buscamos el más cercano que no sea igual
                    int peakStart = (closestLocalMin + i) / 2; // donde aproximadamente arranca el pico o es el más cercano
                    if (lastCoolOffDetection > 0)
                        hrvBag.Add(new HrvPoint(peakStart, (short)(i - lastCoolOffDetection)));   // Sacamos intervalos desde el inicio y fin del evento
                    lastCoolOffDetection = peakStart;
                }
            }
        }

        internal static async Task<BTStream> CreateSingle(BTRawData rawData)
        {
            BTECGStream ecg = new BTECGStream(rawData);
            await ecg.CopyDataInterpolated(rawData.DataECG, rawData.PacketsECG);
            await ecg.FilterDataAsync(0.5, 40);
            return ecg;
        }

        internal static async Task<List<BTStream>> CreateMultiple(List<BTRawData> rawDatas)
        {
            // For hybrid
            List<BTStream> ecgs = new List<BTStream>();
            foreach (BTRawData rawData in rawDatas)
            {
                BTStream ecg = new BTECGStream(rawData);
                await ecg.CopyDataInterpolated(rawData.DataECG, rawData.PacketsECG);
                await ecg.FilterDataAsync(0.5, 40);
                ecgs.Add(ecg);
            }
            return ecgs;
        }


    }
}
