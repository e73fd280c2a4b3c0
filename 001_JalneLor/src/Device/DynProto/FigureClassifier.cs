namespace JalneLor.Device.DynProto
{
    /// <summary>
    /// State of the peak-picker.
    /// </summary>
    internal enum PeakState
    {
        /// <summary>
        /// Idle is 0, the default value of a PeakState.
        /// </summary>
        Idle,
        Rising
    }
}
