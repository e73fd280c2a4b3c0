using JalneLor;
using JalneLor.Device;
using Xunit;

namespace JalneLor.Tests
{
    public class BiaCalculationTests
    {
        // a reference adult: 80 kg, 180 cm, 40 years, man; segments in BiaSegmentName order at 5/50/500 kHz
        internal static BIAData Reference(double scale = 1)
        {
            Plugins.LoadCommands();
            var z = new Dictionary<BiaSegmentName, double[]>
            {
                [BiaSegmentName.LeftArm] = new[] { 233.0, 215, 189 },
                [BiaSegmentName.RightArm] = new[] { 231.0, 213, 187 },
                [BiaSegmentName.LeftLeg] = new[] { 216.0, 205, 178 },
                [BiaSegmentName.RightLeg] = new[] { 214.0, 204, 177 },
                [BiaSegmentName.Trunk] = new[] { 25.3, 23, 19.8 },
                [BiaSegmentName.WholeBodyL] = new[] { 540.0, 500, 440 },
                [BiaSegmentName.WholeBodyR] = new[] { 535.0, 495, 436 },
            };
            int[] hz = { 5000, 50000, 500000 };
            double[] phase = { 3.5, 7.0, 5.0 };
            return new BIAData
            {
                Age = 40,
                Sex = Pohlavi.Muz,
                HeightCm = 180,
                WeightKg = 80,
                Time = new DateTime(2025, 3, 1, 9, 0, 0),
                Segments = z.ToDictionary(s => s.Key, s => Enumerable.Range(0, 3)
                    .Select(i => new BiaImpedance { Frequency = hz[i], Impedance = s.Value[i] * scale, PhaseAngle = phase[i] }).ToList()),
            };
        }

        [Fact]
        public void ReferenceAdultGivesPlausibleResultsThatFollowImpedance()
        {
            var r = Reference().Calculate();

            Assert.True(r.IsOK, r.Message);
            Assert.InRange(r.TBW, 40, 50);
            Assert.InRange(r.ECW / r.TBW, 0.35, 0.45);
            Assert.InRange(r.Fat, 10, 25);
            Assert.InRange(r.BMR, 1500, 2000);
            foreach (var part in new[] { r.ArmMuscle, r.LegMuscle, r.TrunkMuscle, r.ArmFat, r.LegFat, r.TrunkFat, r.VisceralFat })
            {
                Assert.True(part > 0);
            }
            Assert.Equal(r.Muscle, r.ArmMuscle + r.LegMuscle + r.TrunkMuscle, 1);
            Assert.Equal(r.Fat, r.ArmFat + r.LegFat + r.TrunkFat, 0);
            Assert.Equal(r.ArmMuscle, r.LeftArmMuscle.Value + r.RightArmMuscle.Value, 2);

            var higher = Reference(1.1).Calculate();
            Assert.True(higher.TBW < r.TBW);
            Assert.True(higher.Fat > r.Fat);
        }

        [Fact]
        public void ClipCorrectionChangesTheResult()
        {
            var data = Reference();
            var plain = data.Calculate();
            data.Klipy = true;
            var clips = data.Calculate();

            Assert.NotEqual(plain.TBW, clips.TBW);
            Assert.Equal(plain.TBW, data.Calculate("EL").TBW);
        }
    }
}
