using JalneLor.Analysis;
using JalneLor.Crypto;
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
            const int length = 120_000;
            BTDevice.recordECG = Signals.Recorder(Signals.Ecg(Signals.Beats(length, t => 900 + 40 * Math.Sin(2 * Math.PI * 0.25 * t)), length));
            BTDevice.recordPPG = Signals.Recorder(new short[length]);

            await Sessions.AddNewHrvAndUpdate("B5", HRVPlacement.Chest);
            Assert.False(Assert.Single(Sessions.LastSavedIntegrity).IsIncomplete);

            var hrv = Assert.Single((await LoadVisitAsync(visit.Id, Sessions.LoadHRV_PPG)).HRPs);
            Assert.False(Sessions.AnalysisErrors.ContainsKey(hrv.Id));
            Assert.Equal(HRPDefaultAnalysis.HRV_SHORT, hrv.Analysis);
            Assert.Equal(HRVPlacement.Chest, hrv.GetData<BTRawData>().Placement);
            Assert.InRange(Assert.Single(hrv.GetResults<HRVResults>().Segments).HR, 66, 67.5);
            using (var db = DB.GetModel())
            {
                Assert.NotNull(db.HRPMeasurements.Single().Results);
            }

            // private mode switched on afterwards and the results cleared in the settings: the recording stays readable
            SecureData.GenerateKeys("tajne-heslo");
            using (var db = DB.GetModel())
            {
                db.HRPMeasurements.Single().Results = null;
                db.SaveChanges();
            }
            hrv = Assert.Single((await LoadVisitAsync(visit.Id, Sessions.LoadHRV_PPG)).HRPs);
            Assert.Equal(HRVPlacement.Chest, hrv.GetData<BTRawData>().Placement);
        }

        [Fact]
        public async Task PpgRecordingIsStoredAndItsReflectionTimeAnalysedWhenTheVisitIsLoadedAndAFlatOneHasNoResult()
        {
            TestDb.Fresh();
            var client = await TestDb.AddClientAsync("Ppg");
            var visit = await TestDb.AddVisitAsync(client);
            const int length = 40_000;
            BTDevice.recordPPG = Signals.Recorder(Signals.Ppg(Signals.Beats(length, t => 800 + 20 * Math.Sin(2 * Math.PI * 0.25 * t)), length, dT: 250));
            Assert.NotNull(await Sessions.AddNewPpgAndUpdate());
            BTDevice.recordPPG = Signals.Recorder(new short[length]);
            Assert.NotNull(await Sessions.AddNewPpgAndUpdate());

            var ppgs = (await LoadVisitAsync(visit.Id, Sessions.LoadHRV_PPG)).HRPs.OrderBy(x => x.Id).ToList();
            Assert.All(ppgs, x => Assert.Equal(HRPType.PPG, x.Type));
            var r = ppgs[0].GetResults<PPGResults>();
            Assert.InRange(r.dT, 220, 280);
            Assert.Equal(1.8 / (r.dT / 1000), r.SI, 6);         // height / reflection time, m/s
            Assert.InRange(r.ArtAge, 45, 52);                    // 270 ms ~ 45 years, 147 ms ~ 60 years
            Assert.Equal(40, r.MeanPulseY.Count);                // the 800 ms mean pulse at 20 ms steps
            Assert.Null(ppgs[1].Results);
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
