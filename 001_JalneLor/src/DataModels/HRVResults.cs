/*
 * Holds per-segment HRV results and builds them from raw recordings. Each Create overload picks a
 * PPG or ECG stream by sensor placement, runs the HRV test on it with the session note and returns
 * its results, while the properties aggregate over Segments.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using JalneLor.Device;

namespace JalneLor.Analysis
{
    public class HRVResults
    {
        public List<HrvSegment> Segments { get; set; }
        /// <summary>
        /// The averages and maxima need a non-empty Segments list, because Enumerable.Average and
        /// Max throw on an empty sequence.
        /// </summary>
        public double HR => Segments.Average(x => x.HR);
        public double SDNN => Segments.Average(x => x.SDNN);
        public double RMSSD => Segments.Average(x => x.RMSSD);
        public double NN20 => Segments.Average(x => x.NN20);
        public double NN50 => Segments.Average(x => x.NN50);
        public double MaxLF => Segments.Max(x => x.LF);
        public double MaxHF => Segments.Max(x => x.HF);
        /// <summary>
        /// With exactly one segment the LF+HF sum is tripled: one segment with LF 300 and HF 200
        /// ms² gives 1500, while two such segments give 1000.
        /// </summary>
        public double CumulativeTotalPower => (Segments.Count == 1 ? 3 : 1) * Segments.Sum(x => x.LF + x.HF);

        internal static async Task<HRVResults> Create(BTRawData rawData, Session session, Client client, HRPMeasurement measurement)
        {
            switch (measurement.Analysis)
            {
                case HRPDefaultAnalysis.HRV_SHORT:
                case HRPDefaultAnalysis.HRV_LONG:
                    {
                        BTStream stream;
                        if (rawData.Placement == HRVPlacement.PPG)
                            stream = await BTPPGStream.CreateSingle(rawData);
                        else
                            stream = await BTECGStream.CreateSingle(rawData);
                        return (await BTHrvTest.Create(stream, session.Note)).Results;
                    }
            }
            // Any analysis type other than short or long HRV yields null.
            return null;
        }

        internal static async Task<HRVResults> Create(List<BTRawData> rawData, Session session, Client client, HRPMeasurement measurement)
        {
            switch (measurement.Analysis)
            {
                case HRPDefaultAnalysis.HRV_L_S_L:
                case HRPDefaultAnalysis.HRV_Ewing:
                    {
                        List<BTStream> streams;
                        // The placement of the first recording decides the stream type for all of
                        // them, so the list must not be empty.
                        if (rawData.First().Placement == HRVPlacement.PPG)
                            streams = await BTPPGStream.CreateMultiple(rawData);
                        else
                            streams = await BTECGStream.CreateMultiple(rawData);
                        return (await BTHrvTest.Create(streams, session.Note)).Results;
                    }
            }
            return null;
        }

        internal string Suffix()
        {
            // Only segments whose AnomalyDetected equals true count; any one of them makes the
            // suffix "!", otherwise it is empty.
            return Segments.Any(x => x.AnomalyDetected == true) ? "!" : "";
        }
    }
}
