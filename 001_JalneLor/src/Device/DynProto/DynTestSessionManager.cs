/*
 * Phases of a grip test, each part (cycle, MVC, endurance) with its own ready, countdown and
 * active steps, plus why an endurance hold ended and a signal quality grade.
 */
namespace JalneLor.Device.DynProto
{
    public enum DynTestPhase
    {
        IDLE,
        WARMUP,
        CYCLE_READY,
        CYCLE_COUNTDOWN,
        CYCLE_GRIP,
        CYCLE_REST,
        MVC_READY,
        MVC_COUNTDOWN,
        MVC_GRIP,
        MVC_REST,
        MVC_CONFIRM,
        ENDURANCE_READY,
        ENDURANCE_COUNTDOWN,
        ENDURANCE_HOLD,
        ENDURANCE_DONE,
        COMPLETE,
        ERROR
    }

    public enum EnduranceTerminationReason
    {
        None,
        Fatigue,
        GripReleased,
        Timeout,
        UserStopped
    }

    public enum SignalQuality
    {
        Good,
        Fair,
        Poor,
        Lost
    }
}
