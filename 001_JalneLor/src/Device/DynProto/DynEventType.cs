/*
 * Names the events a grip test can log, from phase and grip edges to device link changes.
 */
namespace JalneLor.Device.DynProto
{
    public enum DynEventType
    {
        PhaseStart,
        PhaseEnd,
        GripStart,
        GripEnd,
        MvcAttempt,
        EnduranceStart,
        TargetLost,
        TestEnd,
        DeviceDisconnect,
        DeviceReconnect,
        CrcErrorSpike
    }
}
