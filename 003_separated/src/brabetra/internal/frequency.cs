// Frequency codes of ReconstructImpedance: 5 kHz, 50 kHz and the high frequency (500 kHz).
internal static class Frequency
{
    internal const int Impedance5kHz = 1000;
    internal const int Impedance50kHz = 50000;
    internal const int Impedance100kHz = 1000000;
}
