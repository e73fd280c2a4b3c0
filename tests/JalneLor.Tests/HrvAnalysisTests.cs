using JalneLor.Analysis;
using JalneLor.Analysis.Ecg;
using JalneLor.Device;
using JalneLor.Model;
using Xunit;

namespace JalneLor.Tests
{
    public class HrvAnalysisTests
    {
        private const int Length = 120_000;

        // 75 bpm, breathing at 0.25 Hz (±25 ms) and a 0.1 Hz rhythm (±15 ms)
        private static double Rr(double t) => 800 + 25 * Math.Sin(2 * Math.PI * 0.25 * t) + 15 * Math.Sin(2 * Math.PI * 0.1 * t);

        private static double Ramp(double t, double t0, double t1, double a, double b) => t <= t0 ? a : t >= t1 ? b : a + (b - a) * (t - t0) / (t1 - t0);

        private static BTRawData Record(short[] ecg, string type = null) => Signals.Record(ecg, new short[ecg.Length], type);

        // intervals lying wholly in [from, to) ms
        private static List<int> Within(List<int> beats, int from, int to) =>
            beats.Zip(beats.Skip(1)).Where(p => p.First >= from && p.Second < to).Select(p => p.Second - p.First).ToList();

        // a visit stores the recordings as the acquisition view does (AddNewHrvAndUpdate), then loads them as the visit page does
        private static async Task<(Client Client, List<HRPMeasurement> Hrps)> StoreAndLoadAsync(string tag, params BTRawData[] recordings)
        {
            TestDb.Fresh();
            Sessions.AnalysisErrors.Clear();
            var client = await TestDb.AddClientAsync("HRV", year: 1985);
            var visit = await TestDb.AddVisitAsync(client);
            if (tag == "EW")
            {
                await Sessions.AddNewHrvAndUpdate(tag, HRVPlacement.Hands, multidata: recordings.ToList());
            }
            else
            {
                foreach (var r in recordings)
                {
                    await Sessions.AddNewHrvAndUpdate(tag, HRVPlacement.Hands, single: r);
                }
            }
            await Sessions.LoadHRV_PPG(visit);
            var hrps = visit.HRPs.OrderBy(x => x.Time).ToList();
            foreach (var hrp in hrps)
            {
                Assert.False(Sessions.AnalysisErrors.TryGetValue(hrp.Id, out string error), error);
            }
            return (client, hrps);
        }

        [Fact]
        public async Task RestingEcgGivesRateVariabilityAndSpectrumAndAnEctopicBeatIsCorrected()
        {
            var beats = Signals.Beats(Length, Rr);
            var ectopic = beats.ToList();
            ectopic[ectopic.Count / 2] -= 300;                  // a premature beat and its compensatory pause
            var nn = Signals.Intervals(beats);

            var (_, hrps) = await StoreAndLoadAsync("B5", Record(Signals.Ecg(beats, Length)), Record(Signals.Ecg(ectopic, Length)));

            var clean = hrps[0].GetResults<HRVResults>();
            Assert.InRange(clean.HR, 60000 / nn.Average() - 1, 60000 / nn.Average() + 1);
            Assert.InRange(clean.SDNN, 0.9 * Signals.Sd(nn), 1.1 * Signals.Sd(nn));
            Assert.True(clean.MaxHF > clean.MaxLF && clean.MaxLF > 0, $"LF {clean.MaxLF}, HF {clean.MaxHF}");
            var segment = clean.Segments.Single();
            Assert.Equal(EcgVerdict.Ok, segment.Quality.Verdict);
            Assert.False(segment.AnomalyDetected);
            Assert.InRange(segment.TotalPower, segment.LF + segment.HF, 1.5 * (segment.LF + segment.HF));

            // the combined report's heart age from LF + HF: the norm curve gives its age back, beyond it the label is clamped
            Assert.InRange(HrvNorms.HeartAge(false, segment.LF + segment.HF).AgeYears, 20, 80);
            Assert.Equal(55, HrvNorms.HeartAge(false, HrvNorms.ExpectedPower(false, 55)).AgeYears);
            Assert.Equal(1176, Math.Sqrt(HrvNorms.ExpectedPower(false, 40) * HrvNorms.ExpectedPower(true, 40)), 6);
            Assert.Equal("< 20", HrvNorms.HeartAge(true, 100_000).Label);
            Assert.Null(HrvNorms.HeartAge(false, 0));

            var withEctopic = hrps[1].GetResults<HRVResults>().Segments.Single();
            Assert.Equal(2, withEctopic.Quality.BeatsCorrected);  // the short and the long interval
            Assert.Equal(EcgVerdict.Ok, withEctopic.Quality.Verdict);
            Assert.InRange(withEctopic.SDNN, clean.SDNN - 1, clean.SDNN + 1);

            // the older threshold detector, chosen in the settings, gives the same rate and variability without a verdict
            DBSettings.SetKey("ECG_ENGINE", "legacy");
            var again = hrps[0];
            again.Results = null;
            Assert.True(await again.LoadResults(Sessions.Session, Sessions.Client, again));
            var legacy = again.GetResults<HRVResults>();
            Assert.InRange(legacy.HR, 60000 / nn.Average() - 1, 60000 / nn.Average() + 1);
            Assert.InRange(legacy.SDNN, 0.9 * Signals.Sd(nn), 1.1 * Signals.Sd(nn));
            Assert.Null(legacy.Segments.Single().Quality);
        }

        [Fact]
        public async Task FlatOrNoiseRecordingIsJudgedUnusableAndTheLiveCheckSaysWhy()
        {
            var flat = new short[Length];
            var noise = Signals.Noise(Length, 60);

            var (_, hrps) = await StoreAndLoadAsync("B5", Record(flat), Record(noise));

            foreach (var hrp in hrps)
            {
                var segment = hrp.GetResults<HRVResults>().Segments.Single();
                Assert.Equal(EcgVerdict.Unusable, segment.Quality.Verdict);
                Assert.True(segment.AnomalyDetected);
                Assert.Equal(0, segment.HR);
            }

            // the preview buffer, 10 s
            double[] Live(short[] x) => x.Take(10_000).Select(v => (double)v).ToArray();
            Assert.Equal((true, "signál v pořádku"), EcgAnalysis.LiveEvaluate(Live(Signals.Ecg(Signals.Beats(10_000, Rr), 10_000))));
            Assert.Equal((false, "elektrody nemají dobrý kontakt"), EcgAnalysis.LiveEvaluate(Live(flat)));
            Assert.False(EcgAnalysis.LiveEvaluate(Live(noise)).Ok);
            Assert.Equal((false, "čekám na signál"), EcgAnalysis.LiveEvaluate(new double[3000]));
        }

        [Fact]
        public async Task EwingSectionsGiveTheirValuesAndTheScore()
        {
            // EW1: 10 s rest, 40 s deep breathing at 6/min, 10 s rest
            var ew1 = Signals.Beats(60_000, t => t < 10 || t >= 50 ? 857 : 857 + 150 * Math.Sin(2 * Math.PI * (t - 10) / 10));
            // EW2: strain from 20 s to 35 s with a weak response (no bradycardia after the release)
            var ew2 = Signals.Beats(65_000, t => t < 20 ? 857 : t < 35 ? Ramp(t, 20, 24, 857, 760) : Ramp(t, 35, 40, 760, 857));
            // EW3: lying, standing up at 15 s
            var ew3 = Signals.Beats(55_000, t => t < 15 ? 1000 : t < 22 ? Ramp(t, 15, 22, 1000, 700) : Ramp(t, 22, 30, 700, 950));

            // markers at the ms of the recording where EwTest sets them
            HRVEvent Mark(int code, int ms) => new HRVEvent { Type = HREventType.Marker, Code = code, SamplePos = ms };
            var r1 = Record(Signals.Ecg(ew1, 60_000), "EW1");
            r1.Events = Enumerable.Range(0, 9).Select(c => Mark(c, 10_000 + 5000 * c)).Append(Mark(9, 60_000)).ToList();
            var r2 = Record(Signals.Ecg(ew2, 65_000), "EW2");
            r2.Events = new() { Mark(0, 15_000), Mark(1, 20_000), Mark(2, 35_000), Mark(3, 65_000) };
            var r3 = Record(Signals.Ecg(ew3, 55_000), "EW3");
            r3.Events = new() { Mark(0, 10_000), Mark(1, 15_000), Mark(2, 55_000),
                new HRVEvent { Type = HREventType.BloodPressure, SamplePos = 0, Notes = "125/80" } };

            var (client, hrps) = await StoreAndLoadAsync("EW", r1, r2, r3);

            var results = hrps.Single().GetResults<HRVResults>();
            var ew = results.Segments.ToDictionary(s => s.Label, s => s.OtherResults);
            var deep = Within(ew1, 10_000, 50_000);
            Assert.Equal(60000.0 / deep.Min() - 60000.0 / deep.Max(), ew["EW1"]["I-E"], 0.3);
            Assert.Equal((double)deep.Max() / deep.Min(), ew["EW1"]["I/E"], 0.01);
            Assert.Equal(70.0, ew["EW1"]["HRrest"], 0.3);
            Assert.Equal(100 * Signals.Sd(deep) / deep.Average(), ew["EW1"]["CVr-r"], 100 * Signals.Sd(deep) / deep.Average() * 0.1);
            Assert.Equal((double)Within(ew2, 35_000, 65_000).Max() / Within(ew2, 20_000, 35_000).Min(), ew["EW2"]["VR"], 0.01);
            var standing = Within(ew3, 15_000, 55_000);
            Assert.Equal((double)standing.Max() / standing.Min(), ew["EW3"]["RRmax/RRmin"], 0.01);
            Assert.Equal("125/80", results.Segments.Single(s => s.Label == "EW3").Other["BP1"]);

            var score = EwingScore.Evaluate(results.Segments, client.PrivateData.GetAge());
            Assert.Equal(EcgVerdict.Ok, score.Signal);
            Assert.Equal(1, score.Points);                      // Valsalva ratio 1,13 under the 1,20 of a 40-year-old
            Assert.Equal("Hraniční KAN", score.Grade);
        }
    }
}
