using JalneLor.Analysis;
using JalneLor.Device;
using Xunit;

namespace JalneLor.Tests
{
    public class BiaChecksTests
    {
        // the reference adult, changed as a faulty hook-up or another visit would change it
        private static BiaPlausibility.Spectrum Measured(Action<BIAData> change = null, int daysBefore = 0)
        {
            var data = BiaCalculationTests.Reference();
            data.Time = data.Time.AddDays(-daysBefore);
            change?.Invoke(data);
            return data.ToSpectrum();
        }

        private static void Scale(BIAData data, BiaSegmentName segment, double factor) =>
            data.Segments[segment].ForEach(i => i.Impedance *= factor);

        private static List<string> Codes(BiaPlausibility.Result r) => r.Findings.Select(f => f.Code).ToList();

        [Fact]
        public void PhysiologicalMeasurementPassesAndItsColeFitBracketsTheSpectrum()
        {
            var result = BiaPlausibility.Check(Measured());
            Assert.Equal(BiaPlausibility.Severity.OK, result.Severity);
            Assert.Empty(result.Findings);

            // the raw-data view's Cole parameters of each segment
            foreach (var (segment, points) in BiaCalculationTests.Reference().Segments)
            {
                var cole = new ColeCalc(points, segment);
                Assert.True(cole.R0 > points[0].ReZ && cole.RInf < points[2].ReZ && cole.RInf > 0, segment.ToString());
                Assert.InRange(cole.Alpha, 0.5, 1);
                Assert.InRange(cole.fc, 5000, 500000);
            }

            Assert.Equal((73f, 79f), NormyBIA.GetNormal("FFM", "F", 35));          // 100 − fat 21–27 %
            Assert.Equal((34 * 1.3f * 0.9f, 34 * 1.3f * 1.1f), NormyBIA.GetNormal("MUSCLE", "M", 40));
            Assert.Equal((0f, 0f), NormyBIA.GetNormal("TBW", "X", 40));
        }

        [Fact]
        public void SwappedSegmentOrImpossiblePhaseIsFlagged()
        {
            var swapped = BiaPlausibility.Check(Measured(d =>
                (d.Segments[BiaSegmentName.LeftArm], d.Segments[BiaSegmentName.Trunk]) = (d.Segments[BiaSegmentName.Trunk], d.Segments[BiaSegmentName.LeftArm])));
            Assert.Equal(BiaPlausibility.Severity.Error, swapped.Severity);
            Assert.Contains("RANGE_LO", Codes(swapped));
            Assert.Contains("RANGE_HI", Codes(swapped));
            Assert.Contains("LR_ruce", Codes(swapped));

            var phase = BiaPlausibility.Check(Measured(d => d.Segments[BiaSegmentName.LeftLeg][1].PhaseAngle = 25));
            Assert.Equal(BiaPlausibility.Severity.Warning, phase.Severity);
            Assert.True(phase.NeedsAcknowledgement);
            Assert.Equal(new[] { "PA_HI", "PA_LR_nohy" }, Codes(phase));
        }

        [Fact]
        public void HistoryExplainsAKnownAsymmetryAndCatchesAOneSidedChange()
        {
            Action<BIAData> rightArm = d => Scale(d, BiaSegmentName.RightArm, 1.2);
            var history = new[] { Measured(rightArm, 60), Measured(rightArm, 30) };

            var alone = BiaPlausibility.Check(Measured(rightArm));
            Assert.Equal(new[] { "LR_ruce" }, Codes(alone));
            var known = BiaPlausibility.Check(Measured(rightArm), history);
            Assert.Equal(2, known.HistoryUsed);
            Assert.Equal(new[] { "LR_KNOWN_ruce" }, Codes(known));
            Assert.Equal(BiaPlausibility.Severity.Info, known.Severity);

            var leftLeg = BiaPlausibility.Check(Measured(d => { rightArm(d); Scale(d, BiaSegmentName.LeftLeg, 1.3); }), history);
            Assert.Equal(BiaPlausibility.Severity.Error, leftLeg.Severity);
            Assert.Contains("HIST_LeftLeg", Codes(leftLeg));
            Assert.Contains("HIST_LR_nohy", Codes(leftLeg));
        }
    }
}
