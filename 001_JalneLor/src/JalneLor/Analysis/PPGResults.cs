/*
 * Holds the averaged pulse waveform of a PPG measurement, its first and second derivatives and
 * derived scalar indices, and turns the curves into OxyPlot points. Create builds it from raw
 * device data only when the measurement's analysis is PPG, through BTPPGStream.CreateSingle and
 * BTPpgTest.Create, and returns null otherwise or when no report comes back.
 */
using JalneLor.Device;
using OxyPlot;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace JalneLor.Analysis
{
    internal class PPGResults
    {
        public List<float>? MeanPulseX { get; set; }
        public List<float>? MeanPulseY { get; set; }
        public List<float>? MeanPulseDer1 { get; set; }
        public List<float>? MeanPulseDer2 { get; set; }
        public double SI { get; set; }
        public double ArtAge { get; set; }
        public double dT { get; set; }
        public double A { get; set; }
        public double B { get; set; }
        public double C { get; set; }
        public double D { get; set; }
        public double E { get; set; }


        internal static async Task<PPGResults?> Create(BTRawData rawData, Session session, Client client, HRPMeasurement measurement)
        {
            if (measurement.Analysis == HRPDefaultAnalysis.PPG)
            {
                var ppgStream = await BTPPGStream.CreateSingle(rawData) as BTPPGStream;

                var ppgReport = await BTPpgTest.Create(ppgStream, session);

                return ppgReport?.Results;
            }
            return null;
        }

        public List<DataPoint> GetBasePlot()
        {
            var res = new List<DataPoint>();
            // MeanPulseX sets the point count, so the Y list must be at least as long; the
            // derivative methods below pair X the same way.
            for (int i = 0; i < this.MeanPulseX.Count; i++)
                res.Add(new DataPoint(this.MeanPulseX[i], this.MeanPulseY[i]));

            return res;

        }
        public List<DataPoint> GetDer1()
        {
            var res = new List<DataPoint>();
            for (int i = 0; i < this.MeanPulseX.Count; i++)
                res.Add(new DataPoint(this.MeanPulseX[i], this.MeanPulseDer1[i]));

            return res;

        }
        public List<DataPoint> GetDer2()
        {
            var res = new List<DataPoint>();
            for (int i = 0; i < this.MeanPulseX.Count; i++)
                res.Add(new DataPoint(this.MeanPulseX[i], this.MeanPulseDer2[i]));

            return res;

        }



        internal List<DataPoint> GetZeroLine()
        {
            // Horizontal line at zero from x = 0 to the last X value; MeanPulseX must not be
            // empty.
            return new List<DataPoint>([new DataPoint(0, 0), new DataPoint(MeanPulseX[MeanPulseX.Count - 1], 0)]);
        }


    }
}
