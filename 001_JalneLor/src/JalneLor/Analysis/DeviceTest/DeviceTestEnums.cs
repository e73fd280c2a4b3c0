/*
 * Device-test fixture kinds, run modes and severities; severity values rise with badness, so Max
 * picks the worst.
 */
namespace JalneLor.Analysis.DeviceTest
{
    public enum DeviceTestFixtureKind
    {
        ResistorRig = 1,
        BodySimulator = 2,
    }

    public enum DeviceTestMode { Single = 1, Continuous = 2 }

    public enum DeviceTestSeverity { OK = 0, Warning = 2, Error = 3 }
}
