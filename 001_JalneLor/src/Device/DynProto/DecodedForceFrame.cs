namespace JalneLor.Device.DynProto
{
    /// <summary>Result of decoding one parsed frame.</summary>
    public struct DecodedForceFrame
    {
        public double ForceKg;
        public FrameType Type;
        public bool CrcValid;
        public bool IsForce;
        public System.DateTime Timestamp;
        public int MetaSubtype;
        public int MetaValue;
        public int CalState;
    }
}
