/*
 * Shared enums for recording kind, Pohlavi, stroke mode, hand and default analysis, and in the
 * Device namespace, electrode placement and heart-rate event types.
 */
namespace JalneLor
{
    public enum HRPType
    {
        HRV = 0,
        PPG = 1,
        BOTH = 2
    }

    /// <summary>
    /// Values are explicit and not in declaration order: Zena is 0, Muz 1, Jine 2, stored in one
    /// byte.
    /// </summary>
    public enum Pohlavi : byte
    {
        Muz = 1,
        Zena = 0,
        Jine = 2
    };

    public enum StrokeMode
    {
        Middle = 0,
        Inside,
        Outside
    }

    public enum DynHand
    {
        Left = 0,
        Right
    };

    /// <summary>
    /// HRV analyses are numbered in a block from 10 and PPG at 20, with None as 0.
    /// </summary>
    public enum HRPDefaultAnalysis
    {
        None = 0,
        HRV_SHORT = 10,
        HRV_LONG = 11,
        HRV_L_S_L = 12,
        HRV_Ewing = 13,
        PPG = 20
    }
}

namespace JalneLor.Device
{
    public enum HRVPlacement
    {
        All = 0,
        Hands = 1,
        Chest = 2,
        PPG = 3
    }

    public enum HREventType
    {
        Custom = 0,
        AddBeat = 1,
        RemoveBeat = 2,
        EndOfSection = 3,
        Marker = 4,
        BloodPressure = 5
    }
}
