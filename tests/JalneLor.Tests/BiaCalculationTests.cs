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

        // an adult given by the 5 kHz impedances of the arms, legs (left, right) and trunk; 50 and 500 kHz at 0.91 and 0.80
        private static BIAData Adult(Pohlavi sex, float age, float height, float weight, params double[] z5)
        {
            var data = Reference();
            (data.Sex, data.Age, data.HeightCm, data.WeightKg) = (sex, age, height, weight);
            var segments = new[] { BiaSegmentName.LeftArm, BiaSegmentName.RightArm, BiaSegmentName.LeftLeg, BiaSegmentName.RightLeg, BiaSegmentName.Trunk };
            for (int s = 0; s < segments.Length; s++)
            {
                data.Segments[segments[s]] = new[] { (5000, 1.0, 6.1), (50000, 0.91, 5.1), (500000, 0.80, 4.1) }
                    .Select(f => new BiaImpedance { Frequency = f.Item1, Impedance = z5[s] * f.Item2, PhaseAngle = f.Item3 }).ToList();
            }
            return data;
        }

        [Fact]
        public void AdultsFarFromTheReferenceFollowTheEquationsAndVisceralFatIsAnArea()
        {
            foreach (var data in new[] { Adult(Pohlavi.Zena, 61, 158, 71, 330, 325, 300, 305, 28), Adult(Pohlavi.Muz, 24, 191, 86, 240, 236, 215, 212, 19) })
            {
                var r = data.Calculate();
                double h = data.HeightCm, w = data.WeightKg;
                double At50(BiaSegmentName segment) => data.Segments[segment].Single(x => x.Frequency == 50000).Impedance;
                // whole-body impedance at 50 kHz: the plug-in's reconstructed arm, leg and trunk
                double z = (At50(BiaSegmentName.LeftArm) + At50(BiaSegmentName.RightArm)) / 2 * (h * 1.853770571718e-3 + .870421073774778)
                    + (At50(BiaSegmentName.LeftLeg) + At50(BiaSegmentName.RightLeg)) / 2 * (h * 8.81607782781e-4 + .911869755906015)
                    + At50(BiaSegmentName.Trunk) * (h * 1.50112755738e-4 + .852948019363272);
                double tbw = 0.59 * h * h / z + 0.065 * w + 0.04;
                double vfa = -142 + 187 * 0.9 + 1.94 * w + 0.135 * z + 1.027 * data.Age - 0.97 * h + 7.2 - 1.40 * z / w;

                Assert.InRange(r.TBW, tbw * 0.97, tbw * 1.03);
                Assert.InRange(r.Fat, (w - tbw / 0.732) * 0.97, (w - tbw / 0.732) * 1.03);
                // an area in cm²: the equation for men, a constant for women
                Assert.InRange(r.VisceralFat, data.Sex == Pohlavi.Muz ? vfa * 0.97 : 60, data.Sex == Pohlavi.Muz ? vfa * 1.03 : 60);
            }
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
