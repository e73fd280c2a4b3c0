using System.IO;
using JalneLor.Analysis.DeviceTest;
using Xunit;

namespace JalneLor.Tests
{
    public class DeviceTestEvaluationTests
    {
        // what the device reads on the fixture: every expected point off by the given share, unless changed
        private static List<(string Segment, int Frequency, double Z, double Pa)> Readings(DeviceTestFixture fx, double off,
            Func<string, int, double, double> z = null, string leftOut = null) =>
            DeviceTestFixture.Segments.Where(s => s != leftOut)
                .SelectMany(s => DeviceTestFixture.Frequencies.Select(f => (s, f, e: fx.Get(s, f))))
                .Select(p => (p.s, p.f, (z?.Invoke(p.s, p.f, p.e.Z) ?? p.e.Z) * (1 + off), p.e.Pa + 0.3))
                .ToList();

        [Fact]
        public void ResistorRigReadingsWithinTolerancePassAndOutsideFailWithTheirSeverity()
        {
            string folder = Path.Combine(TestDb.Root, Guid.NewGuid().ToString("N"));
            var fx = DeviceTestFixture.Load(DeviceTestFixtureKind.ResistorRig, folder);
            var session = new DeviceTestSession { FixtureKind = fx.Kind, Mode = DeviceTestMode.Single, PlannedRuns = 2, Start = DateTime.Now };

            var good = DeviceTestEvaluator.Evaluate(fx, 1, DateTime.Now, 12, Readings(fx, 0.003));
            Assert.Equal(DeviceTestSeverity.OK, good.Severity);
            Assert.Empty(good.Findings);

            // 50 kHz 2 % off: warning; 500 kHz 4 % off: still only a warning; 5 kHz 4 % off: error; trunk 1 Ω off: warning
            var bad = DeviceTestEvaluator.Evaluate(fx, 2, DateTime.Now, 12, Readings(fx, 0, (s, f, z) =>
                s == DeviceTestFixture.LeftArm && f == 50000 ? z * 1.02
                : s == DeviceTestFixture.LeftLeg && f == 500000 ? z * 1.04
                : s == DeviceTestFixture.RightLeg && f == 5000 ? z * 1.04
                : s == DeviceTestFixture.Trunk && f == 50000 ? z + 1 : z));
            Assert.Equal(DeviceTestSeverity.Error, bad.Severity);
            Assert.Equal(DeviceTestSeverity.Warning, bad.Point(DeviceTestFixture.LeftArm, 50000).Severity);
            Assert.Equal(DeviceTestSeverity.Warning, bad.Point(DeviceTestFixture.LeftLeg, 500000).Severity);
            Assert.Equal(DeviceTestSeverity.Error, bad.Point(DeviceTestFixture.RightLeg, 5000).Severity);
            Assert.Equal(DeviceTestSeverity.Warning, bad.Point(DeviceTestFixture.Trunk, 50000).Severity);
            Assert.Equal("Pravá noha 5 kHz: 249,7 Ω (+4,0 %, očekáváno 240,1 Ω)", bad.Findings[0]);

            var missing = DeviceTestEvaluator.Evaluate(fx, 3, DateTime.Now, 12, Readings(fx, 0, leftOut: DeviceTestFixture.WholeBodyR));
            Assert.Equal(DeviceTestSeverity.Error, missing.Severity);
            Assert.Contains("Celé tělo P 50 kHz: hodnota chybí.", missing.Findings);

            session.Runs.Add(good);
            session.Runs.Add(new DeviceTestRun { Index = 2, Ok = false, Error = "Zařízení neodpovídá.", Severity = DeviceTestSeverity.Error });
            DeviceTestEvaluator.Finish(session, fx);
            Assert.Equal(DeviceTestSeverity.Warning, session.Verdict);      // a run that failed makes an all-good session a warning
            session.Runs.Add(bad);
            DeviceTestEvaluator.Finish(session, fx);
            Assert.Equal(DeviceTestSeverity.Error, session.Verdict);
            Assert.Equal("Zjištěny chyby — zařízení nebo kabely vyžadují kontrolu", session.VerdictText);

            // the measured means saved as this rig's reference are what the next test compares with
            DeviceTestFixture.SaveOverride(session, folder);
            var saved = DeviceTestFixture.Load(DeviceTestFixtureKind.ResistorRig, folder);
            Assert.Equal(Math.Round((240.1 * 1.003 + 240.1 * 1.02) / 2, 1), saved.Get(DeviceTestFixture.LeftArm, 50000).Z);
            Assert.StartsWith("reference z", saved.ReferenceSource);
        }
    }
}
