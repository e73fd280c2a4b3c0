using System.Security.Cryptography;

namespace JalneLor.Crypto
{
    internal static class Hash
    {
        // a random key whose base32 form is short (8 characters)
        internal static byte[] GetBase32KeyShort() => RandomNumberGenerator.GetBytes(5);

        internal static string GetBase32Key() => Base32.Encode(RandomNumberGenerator.GetBytes(20), false);

        internal static string GetSHA256(byte[] data) => Convert.ToHexString(SHA256.HashData(data));
    }
}
