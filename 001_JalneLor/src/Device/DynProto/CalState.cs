/*
 * Byte-backed codes for the USB force protocol (frame types, calibration steps and metadata
 * subtypes), plus the struct that holds one decoded frame.
 */
namespace JalneLor.Device.DynProto
{
    /// <summary>USB frame type.</summary>
    public enum FrameType : byte
    {
        /// <summary>
        /// Force samples are split over ForceLo and ForceHi, and Meta and Cal frames sit between
        /// them.
        /// </summary>
        ForceLo = 0,
        Meta = 1,
        Cal = 2,
        ForceHi = 3
    }

    public enum CalState : byte
    {
        Start = 0,
        TareInProgress = 1,
        TareDone = 2,
        WaitingForWeight = 3,
        Measuring = 4,
        Complete = 5,
        Error = 6
    }

    public enum MetaSubtype : byte
    {
        FwVersion = 0,
        Hx711Status = 1,
        DacStatus = 2,
        CalStatus = 3,
        Hx711Rate = 4,
        DeviceId = 5
    }

    /// <summary>Result of decoding one parsed frame.</summary>
    public struct DecodedForceFrame
    {
        public double ForceKg;
        public FrameType Type;
        public bool CrcValid;
        public bool IsForce;
        public System.DateTime Timestamp;
        /// <summary>
        /// These three are plain ints, not the MetaSubtype and CalState enums, so cast them to read
        /// them by name.
        /// </summary>
        public int MetaSubtype;
        public int MetaValue;
        public int CalState;
    }
}
