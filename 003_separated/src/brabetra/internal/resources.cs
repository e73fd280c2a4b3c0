using System;
using System.Security.Cryptography;

internal class ResourceStrings
{
    // 34056: the hex key of the transport encryption (CryptoHelper), shared with the program's ArrayPack.
    // 34214: the licence signature secret (LicenseParser). The maker's secret is not in these sources: in its place
    // stands one drawn at random when the plug-in loads, which nobody holds, so no licence passes the check.
    private static readonly string LicenceSecret = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));

    internal static string GetResourceString(int id)
    {
        switch (id)
        {
            case 34056:
                return "5A3C9E17B04D62F8A1E93C5D7B20F4E68C1A3D5F7092B4E6D8F1A3C5E7092B4D";
            case 34214:
                return LicenceSecret;
            default:
                return null;
        }
    }
}
