using JalneLor.Analysis;
using JalneLor.Device;
using JalneLor.Device.DynProto;
using JalneLor.Model;
using Xunit;

namespace JalneLor.Tests
{
    // What the measurement screens do once the board has measured (behind the licence gate): store the
    // measurement with the visit; and what the result panels do: load the visit's measurements with their results.
    public class MeasurementTests
    {
        // the board's recording at 1 kHz, 10 samples a packet, packet counter 0..255
        private static StreamRecorder Record(double seconds, Func<double, double> signal)
        {
            var recorder = new StreamRecorder();
            for (int packet = 0; packet < seconds * 100; packet++)
            {
                var samples = new int[10];
                for (int i = 0; i < 10; i++)
                {
                    samples[i] = (int)Math.Round(signal((packet * 10 + i) / 1000.0));
                }
                recorder.AddSamples(samples, packet % 256);
            }
            return recorder;
        }

        // beat times of a heart at about 67/min whose rate swings with breathing (0.25 Hz) and slower (0.1 Hz)
        private static List<double> Beats(double seconds)
        {
            var beats = new List<double> { 0.5 };
            while (beats[^1] < seconds)
            {
                double t = beats[^1];
                beats.Add(t + 0.9 + 0.05 * Math.Sin(2 * Math.PI * 0.25 * t) + 0.03 * Math.Sin(2 * Math.PI * 0.1 * t));
            }
            return beats;
        }

        private static double Wave(List<double> beats, double t, Func<double, double> shape)
        {
            double sum = 0;
            foreach (double b in beats)
            {
                if (t - b > -0.2 && t - b < 0.8)
                {
                    sum += shape(t - b);
                }
            }
            return sum;
        }

        private static double Bump(double x, double at, double width) => Math.Exp(-(x - at) * (x - at) / (2 * width * width));

        private static async Task<Session> LoadVisitAsync(int id, Func<Session, Task> load)
        {
            Session visit;
            using (var db = DB.GetModel())
            {
                visit = db.Sessions.Single(x => x.Id == id);
            }
            await load(visit);
            return visit;
        }

        [Fact]
        public async Task BiaMeasurementIsStoredWithTheVisitsDataAndLoadedWithResults()
        {
            TestDb.Fresh();
            var client = await TestDb.AddClientAsync("Bia", Pohlavi.Zena, 1990);
            var visit = await TestDb.AddVisitAsync(client, 165, 60);
            BTDevice.measurement = BiaCalculationTests.Reference();

            Assert.NotNull(await Sessions.AddNewBiaAndUpdate(true, BTestFlags.BIA_CHECK_WARNING));

            var bia = Assert.Single((await LoadVisitAsync(visit.Id, Sessions.LoadBIA)).BIAs);
            Assert.Equal(BTestFlags.BIA_CHECK_WARNING, bia.Flags);
            var data = bia.GetData<BIAData>();
            Assert.Equal((165f, 60f, Pohlavi.Zena, true), (data.HeightCm, data.WeightKg, data.Sex, data.Klipy));
            var results = bia.GetBiaResults();
            Assert.True(results.IsOK, results.Message);
            Assert.Equal(60, results.Weight, 1);
            Assert.Equal(data.Calculate().TBW, results.TBW, 3);
            Assert.InRange(results.FatPrc, 5, 60);
        }

        [Fact]
        public async Task HrvRecordingIsStoredAndAnalysedWhenTheVisitIsLoaded()
        {
            TestDb.Fresh();
            var client = await TestDb.AddClientAsync("Hrv");
            var visit = await TestDb.AddVisitAsync(client);
            var beats = Beats(185);
            var noise = new Random(7);
            BTDevice.recordECG = Record(180, t => noise.Next(-5, 6) + Wave(beats, t, x => 1200 * Bump(x, 0, 0.012) - 150 * Bump(x, 0.03, 0.01) + 200 * Bump(x, 0.28, 0.05)));
            BTDevice.recordPPG = Record(180, t => 0);

            await Sessions.AddNewHrvAndUpdate("B5", HRVPlacement.Chest);
            Assert.False(Assert.Single(Sessions.LastSavedIntegrity).IsIncomplete);

            var hrv = Assert.Single((await LoadVisitAsync(visit.Id, Sessions.LoadHRV_PPG)).HRPs);
            Assert.False(Sessions.AnalysisErrors.ContainsKey(hrv.Id));
            Assert.Equal(HRPDefaultAnalysis.HRV_SHORT, hrv.Analysis);
            var segment = Assert.Single(hrv.GetResults<HRVResults>().Segments);
            Assert.InRange(segment.HR, 64, 69);
            Assert.InRange(segment.SDNN, 20, 60);
            Assert.True(segment.HF > 0 && segment.LF > 0);
            using (var db = DB.GetModel())
            {
                Assert.NotNull(db.HRPMeasurements.Single().Results);
            }
        }

        [Fact]
        public async Task PpgRecordingIsStoredAndItsPulseAnalysedWhenTheVisitIsLoaded()
        {
            TestDb.Fresh();
            var client = await TestDb.AddClientAsync("Ppg");
            var visit = await TestDb.AddVisitAsync(client);
            var beats = Beats(35);
            BTDevice.recordPPG = Record(30, t => Wave(beats, t, x => 900 * Bump(x, 0.15, 0.06) + 400 * Bump(x, 0.4, 0.08)));

            Assert.NotNull(await Sessions.AddNewPpgAndUpdate());

            var ppg = Assert.Single((await LoadVisitAsync(visit.Id, Sessions.LoadHRV_PPG)).HRPs);
            Assert.Equal(HRPType.PPG, ppg.Type);
            var results = ppg.GetResults<PPGResults>();
            Assert.NotEmpty(results.MeanPulseY);
            Assert.InRange(results.MeanPulseX[^1], 600, 1100);
        }

        [Fact]
        public async Task GripStrengthTestIsStoredWithTheVisitAndLoadedWithResults()
        {
            TestDb.Fresh();
            var client = await TestDb.AddClientAsync("Dyn");
            var visit = await TestDb.AddVisitAsync(client);
            var raw = new DynRawData { Hand = DynHand.Left, HandlePositionMm = 50, TestType = DYNType.Strength, StartTime = DateTime.Now.AddSeconds(-30), EndTime = DateTime.Now };
            double[] peaks = { 30, 33, 31.5 };
            for (int cycle = 0; cycle < 3; cycle++)
            {
                double start = 2 + cycle * 8;
                raw.Events.Add(new DynEvent { TimeSeconds = start, Type = DynEventType.GripStart });
                raw.Events.Add(new DynEvent { TimeSeconds = start + 4, Type = DynEventType.GripEnd });
                for (int i = 0; i <= 400; i++)
                {
                    raw.ForceSamples.Add(new DynForceSample { TimeSeconds = start + i / 100.0, ForceKg = peaks[cycle] * Math.Sin(Math.PI * i / 400), CrcValid = true });
                }
            }
            var results = DynAnalysis.ComputeStrengthResults(raw, DynTestConfig.Default);

            Assert.NotNull(await Sessions.AddNewDynAndUpdate(DYNType.Strength, DynHand.Left, 50, raw, results));

            var loaded = await LoadVisitAsync(visit.Id, Sessions.LoadBIA);
            var stored = Assert.Single(loaded.DYNs).GetResults<DynTestResults>();
            Assert.Equal(3, stored.Cycles.Count);
            Assert.Equal(31.5, stored.MeanPeakForceKg, 2);
            Assert.Equal(33, stored.MaxPeakForceKg, 2);
            Assert.Equal(DynHand.Left, stored.Hand);
            Assert.Equal(31.5f, loaded.SilaStiskuRuky.Value, 2);
        }
    }
}
