namespace JalneLor.Device.DynProto;

/// <summary>
/// CRC-4: poly = 0x03, init = 0x00, no input/output reflect, no xorout.
/// Computed MSB-first over the upper 12 bits of a 16-bit word; the CRC is the low nibble.
/// </summary>
public static class Crc4
{
    /// <summary>
    /// Computes the CRC over the 12-bit value <paramref name="upper12"/>, MSB first.
    /// </summary>
    public static byte Compute(ushort upper12)
    {
        // The register holds 4 bits. Each step shifts one input bit in from the top and applies
        // the polynomial when that bit differs from the bit shifted out. Example: Compute(1)
        // leaves reg at 0 for bits 11..1, and bit 0 then gives 0x03.
        byte reg = 0;
        for (int i = 11; i >= 0; --i)
        {
            byte inBit = (byte)((upper12 >> i) & 1);
            byte topBit = (byte)((reg >> 3) & 1);
            reg = (byte)((reg << 1) & 0x0F);
            if ((inBit ^ topBit) != 0) reg ^= 0x03;
        }
        return (byte)(reg & 0x0F);
    }

    /// <summary>Returns true if the low nibble of <paramref name="word16"/> equals the CRC of its upper 12 bits.</summary>
    public static bool Verify(ushort word16)
    {
        // The low nibble is the CRC, so with Compute(1) == 3 the word 0x0013 verifies.
        ushort upper = (ushort)(word16 >> 4);
        byte got = (byte)(word16 & 0x0F);
        return Compute(upper) == got;
    }
}
