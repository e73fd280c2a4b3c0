internal class ResourceStrings
{
    // 34056: the hex key of the transport encryption (CryptoHelper), shared with the program's ArrayPack.
    // 34214: the licence signature secret (LicenseParser).
    internal static string GetResourceString(int id)
    {
        switch (id)
        {
            case 34056:
                return "5A3C9E17B04D62F8A1E93C5D7B20F4E68C1A3D5F7092B4E6D8F1A3C5E7092B4D";
            case 34214:
                return "brabetra-licence/7f3e2a91c4d85b60e1f7a2c39d4b8e05";
            default:
                return null;
        }
    }
}
