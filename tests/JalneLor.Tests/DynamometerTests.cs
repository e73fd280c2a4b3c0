using JalneLor.Analysis;
using JalneLor.Device;
using JalneLor.Device.DynProto;
using Xunit;

namespace JalneLor.Tests
{
    // The dynamometer's frames come on the board's PPG channel; the acquisition view (DynAcquisition) drains the decoder
    // every 33 ms, marks the phases and hands the recording to DynAnalysis.
    public class DynamometerTests
    {
        private const int Level = 1500;                       // frame level in ADC counts
        private static readonly int[] Barker7 = { 1, 1, 1, -1, -1, 1, -1 };

        // Barker-7 sync (4 samples a chip), 4 guard samples, then the word MSB first, each bit 6 samples of Manchester
        // (1 = high then low): type (2 bits), value (10 bits), CRC-4 of those 12 bits; an idle gap after it
        private static IEnumerable<int> Frame(FrameType type, int value, bool badCrc = false)
        {
            int upper = (int)type << 10 | value;
            int word = upper << 4 | (Crc4.Compute((ushort)upper) ^ (badCrc ? 0b0101 : 0));
            var samples = Barker7.SelectMany(c => Enumerable.Repeat(c * Level, 4)).Concat(Enumerable.Repeat(0, 4)).ToList();
            for (int b = 15; b >= 0; b--)
            {
                int h = (word >> b & 1) == 1 ? Level : -Level;
                samples.AddRange(new[] { h, h, h, -h, -h, -h });
            }
            samples.AddRange(new int[12]);                    // 140 samples, 7 frames a second
            return samples;
        }

        // 5 g a unit up to 5,115 kg, then 100 g a unit
        private static IEnumerable<int> Force(double kg, bool badCrc = false) => kg <= 5.115
            ? Frame(FrameType.ForceLo, (int)Math.Round(kg * 200), badCrc)
            : Frame(FrameType.ForceHi, (int)Math.Round(kg * 10), badCrc);

        private sealed class Run
        {
            private readonly DateTime start;
            private int sample, nextTick = 33;
            public readonly List<DynEvent> Events = new();

            public Run()
            {
                BTDevice.DynDecoder.Reset();
                DynForceReader.Reset();
                DynForceService.Reset();
                DynForceReader.StartRecording();
                start = DateTime.Now;
            }

            public void Mark(DynEventType type) => Events.Add(new DynEvent { TimeSeconds = (DateTime.Now - start).TotalSeconds, Type = type });

            // the board sends 10 samples a packet every 10 ms
            public void Send(IEnumerable<int> samples)
            {
                foreach (var packet in samples.Chunk(10))
                {
                    BTDevice.DynDecoder.Feed(packet, packet.Length);
                    for (sample += packet.Length; sample >= nextTick; nextTick += 33)
                    {
                        DynForceService.Update(33, DynForceReader.DrainFrames());
                    }
                }
            }

            public void Hold(double kg, int frames) => Send(Enumerable.Range(0, frames).SelectMany(_ => Force(kg)));

            // rise in 8 frames, hold 4, release in 4; the grip phase's peak as the view takes it
            public double Grip(double peak, bool badFrame = false)
            {
                Mark(DynEventType.GripStart);
                DynForceService.BeginGripPhase();
                Send(Enumerable.Range(1, 8).SelectMany(i => Force(peak * i / 8)));
                Hold(peak, 2);
                if (badFrame)
                {
                    Send(Force(90, badCrc: true));
                }
                Hold(peak, 2);
                Send(Enumerable.Range(1, 4).SelectMany(i => Force(peak * (4 - i) / 4)));
                Hold(0, 2);
                var (kg, _, _) = DynForceService.EndGripPhase();
                Mark(DynEventType.GripEnd);
                return kg;
            }

            public DynRawData Stop(DYNType type) => new DynRawData
            {
                TestType = type,
                Hand = DynHand.Right,
                StartTime = start,
                EndTime = DateTime.Now,
                ForceSamples = DynForceReader.StopRecording(),
                Events = Events,
            };
        }

        [Fact]
        public void StrengthCyclesAreDecodedAndABadChecksumIsDropped()
        {
            TestDb.Fresh();
            var run = new Run();
            run.Hold(0, 7);
            var peaks = new[] { 30.0, 35, 40 }.Select((kg, i) => { double p = run.Grip(kg, badFrame: i == 1); run.Hold(0, 7); return p; }).ToList();
            run.Mark(DynEventType.TestEnd);

            var results = DynAnalysis.ComputeStrengthResults(run.Stop(DYNType.Strength), DynForceService.Config);

            Assert.Equal(new[] { 30.0, 35, 40 }, peaks);
            Assert.Equal(new[] { 30.0, 35, 40 }, results.Cycles.Select(c => Math.Round(c.PeakForceKg, 3)));
            Assert.Contains(results.Cycles[0].ForceTimeCurve, kg => Math.Abs(kg - 3.75) < 1e-9);   // the low scale
            Assert.Equal(40, results.MaxPeakForceKg, 3);
            Assert.Equal(35, results.MeanPeakForceKg, 3);
            Assert.Equal(Math.Sqrt(50.0 / 3) / 35 * 100, results.CoefficientOfVariation, 3);
            Assert.Equal(1, DynForceReader.CrcErrorCount);
            Assert.True(results.CrcErrorRate > 0);

            var norm = GripNorms.Compare(false, 40, results.MaxPeakForceKg);
            Assert.Equal("65–69", norm.MatchedBandLabel);
            Assert.Equal(15, norm.PercentileInOwnBand);
            Assert.False(norm.BelowWeaknessCutoff);
            Assert.True(GripNorms.Compare(true, 40, 15).BelowWeaknessCutoff);
        }

        [Fact]
        public void EnduranceHoldEndsInFatigueWithTimeOnTarget()
        {
            TestDb.Fresh();
            var run = new Run();
            var attempts = new List<double> { run.Grip(40), run.Grip(38) };
            DynForceService.SetMvc(attempts.Max());
            DynForceService.InitEnduranceZone(attempts.Max(), 5);

            run.Hold(20, 3);                                     // the countdown, taking up the target force
            run.Mark(DynEventType.EnduranceStart);
            DynForceService.BeginEnduranceTracking();
            run.Hold(20, 21);                                    // 3 s on target
            run.Send(Enumerable.Range(1, 14).SelectMany(i => Force(20 - 8.0 * i / 14)));   // 2 s fading to 12 kg
            var reason = EnduranceTerminationReason.None;
            for (int i = 0; i < 40 && reason == EnduranceTerminationReason.None; i++)
            {
                run.Hold(12, 1);
                reason = DynForceService.CheckEnduranceTermination();
            }
            run.Mark(DynEventType.TestEnd);
            DynForceService.EndEnduranceTracking();

            var results = DynAnalysis.ComputeEnduranceResults(run.Stop(DYNType.Endurance), DynForceService.MvcKg, attempts,
                DynForceService.TargetForceKg, DynForceService.Config.EnduranceWindowPct, DynForceService.TimeOnTargetPct, DynForceService.ScoredTimeSec);

            Assert.Equal(EnduranceTerminationReason.Fatigue, reason);
            Assert.Equal(new[] { 40.0, 38 }, results.MvcAttempts);
            Assert.Equal(20, results.TargetForceKg, 6);
            Assert.InRange(results.ScoredTimeSec, 3.3, 3.7);     // 3 s at 20 kg and 0,5 s fading to 18 kg
            Assert.InRange(results.TimeOnTargetPct, 55, 68);     // of those and 2 s below the window
            Assert.Equal(20, results.EnduranceProfile.First(), 3);
            Assert.Equal(12, results.EnduranceProfile.Last(), 3);
            Assert.True(results.FatigueIndex < 0);
            Assert.Equal(results.EnduranceProfile.Count, results.AmplitudeDistribution.Sum(b => b.Count));
        }
    }
}
