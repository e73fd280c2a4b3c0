using System.Security.Cryptography;
using System.Text;

namespace JalneLor.Crypto
{
    // AES-GCM, the key derived (HKDF-SHA256) from the key text and the salt; nonce | tag | data
    internal static class ArrayProtector
    {
        internal static byte[] Protect(byte[] data, string salt, string key)
        {
            if (data == null)
                return null;
            byte[] nonce = RandomNumberGenerator.GetBytes(12);
            byte[] tag = new byte[16];
            byte[] cipher = new byte[data.Length];
            using (var aesGcm = new AesGcm(DeriveKey(salt, key), tag.Length))
            {
                aesGcm.Encrypt(nonce, data, cipher, tag);
            }
            return [.. nonce, .. tag, .. cipher];
        }

        internal static byte[] Unprotect(byte[] data, string salt, string key)
        {
            if (data == null)
                return null;
            byte[] result = new byte[data.Length - 28];
            using (var aesGcm = new AesGcm(DeriveKey(salt, key), 16))
            {
                aesGcm.Decrypt(data.AsSpan(0, 12), data.AsSpan(28), data.AsSpan(12, 16), result);
            }
            return result;
        }

        internal static byte[] ProtectSimple(byte[] data, string key) => Protect(data, "", key);

        private static byte[] DeriveKey(string salt, string key)
        {
            return HKDF.DeriveKey(HashAlgorithmName.SHA256, Encoding.UTF8.GetBytes(key), 32, Encoding.UTF8.GetBytes(salt));
        }
    }
}
