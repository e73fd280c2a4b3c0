using JalneLor.Analysis;
using JalneLor.Device;
using Xunit;

namespace JalneLor.Tests
{
    public class PpgAnalysisTests
    {
        // what AddNewPpgAndUpdate stores: the finger sensor's recording alone
        private static HRPMeasurement Stored(short[] ppg)
        {
            var rec = new StreamRecorder();
            for (int p = 0; p * 10 < ppg.Length; p++)
            {
                rec.AddSamples(ppg.Skip(p * 10).Take(10).Select(v => (int)v).ToArray(), p % 256);
            }
            var hrp = new HRPMeasurement { Type = HRPType.PPG, Analysis = HRPDefaultAnalysis.PPG, Time = DateTime.Now.RoundToMilliseconds() };
            hrp.SetData(new BTRawData { DataPPG = rec.Recording, PacketsPPG = rec.PacketNumbers, Events = new List<HRVEvent>(), RecEnd = DateTime.Now });
            return hrp;
        }

        [Fact]
        public async Task PulseWaveGivesReflectionTimeArterialAgeAndStiffnessAndAFlatOneNoResult()
        {
            const int length = 40_000;
            var session = new Session { Vyska = 180 };
            var pulse = Stored(Signals.Ppg(Signals.Beats(length, t => 800 + 20 * Math.Sin(2 * Math.PI * 0.25 * t)), length, dT: 250));

            Assert.True(await pulse.LoadResults(session, null, pulse));

            var r = pulse.GetResults<PPGResults>();
            Assert.InRange(r.dT, 220, 280);
            Assert.Equal(1.8 / (r.dT / 1000), r.SI, 6);         // height / reflection time, m/s
            Assert.InRange(r.ArtAge, 45, 52);                    // 270 ms ~ 45 years, 147 ms ~ 60 years
            Assert.Equal(40, r.MeanPulseY.Count);                // the 800 ms mean pulse at 20 ms steps

            var flat = Stored(new short[length]);
            Assert.False(await flat.LoadResults(session, null, flat));
            Assert.Null(flat.Results);
        }
    }
}
