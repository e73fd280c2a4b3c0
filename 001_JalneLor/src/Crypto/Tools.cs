using System.Security.Cryptography;
using System.Text;

namespace JalneLor.Crypto
{
    internal static class Tools
    {
        internal static byte[] GetPasswordHash(string password, byte[] salt)
        {
            return Rfc2898DeriveBytes.Pbkdf2(password, salt, 10000, HashAlgorithmName.SHA256, 20);
        }

        internal static byte[] GetSHA256(string text) => SHA256.HashData(Encoding.UTF8.GetBytes(text));
    }
}
