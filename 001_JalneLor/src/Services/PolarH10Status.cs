namespace JalneLor.Services
{
    /// <summary>
    /// Connection lifecycle for the optional Polar H10 chest ECG service.
    /// </summary>
    public enum PolarH10Status
    {
        /// <summary>
        /// Disabled is 0, the default of an unset status.
        /// </summary>
        Disabled = 0,
        Initializing = 1,
        NoAdapter = 2,
        Scanning = 3,
        DeviceFound = 4,
        Connecting = 5,
        Connected = 6,
        Streaming = 7,
        Disconnected = 8,
        Error = 9
    }
}
