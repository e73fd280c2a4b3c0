using System.Security.Cryptography;
using System.Text;

namespace JalneLor
{
    // The program's side of the plug-in's transport encryption (the plug-in's CryptoHelper): AES-GCM,
    // the key derived from the shared hex key, the salt and the current UTC hour; nonce | tag | data.
    internal static class ArrayPack
    {
        private const string KeyText = "5A3C9E17B04D62F8A1E93C5D7B20F4E68C1A3D5F7092B4E6D8F1A3C5E7092B4D";
        private static readonly byte[] KeyBytes = Convert.FromHexString(KeyText);

        internal static byte[] Encode(byte[] data, string aad, string salt)
        {
            byte[] nonce = new byte[12];
            byte[] tag = new byte[16];
            byte[] cipher = new byte[data.Length];
            RandomNumberGenerator.Fill(nonce);
            using (var aesGcm = new AesGcm(DeriveKey(salt), tag.Length))
            {
                aesGcm.Encrypt(nonce, data, cipher, tag, Encoding.UTF8.GetBytes(aad));
            }
            return nonce.Concat(tag).Concat(cipher).ToArray();
        }

        internal static byte[] Decode(byte[] data, string aad, string salt)
        {
            byte[] result = new byte[data.Length - 28];
            using (var aesGcm = new AesGcm(DeriveKey(salt), 16))
            {
                aesGcm.Decrypt(data.AsSpan(0, 12), data.AsSpan(28), data.AsSpan(12, 16), result, Encoding.UTF8.GetBytes(aad));
            }
            return result;
        }

        private static byte[] DeriveKey(string salt)
        {
            using (var hmac = new HMACSHA256(SHA256.HashData(Encoding.UTF8.GetBytes(salt + DateTime.UtcNow.Hour))))
            {
                return hmac.ComputeHash(SHA256.HashData(KeyBytes));
            }
        }
    }
}
