using System.Security.Cryptography;
using System.Text;

namespace JalneLor.Crypto
{
    internal static class SecureData
    {
        private const int Iterations = 100000;

        // the private-mode key of the clients' and measurements' data; null when private mode is off
        internal static string DataSK { get; set; }

        internal static (string salt, string hash) GenerateKeys(string pwd)
        {
            string salt = Base32.Encode(RandomNumberGenerator.GetBytes(16), false);
            return (salt, VerifyPassword(pwd, salt));
        }

        // PBKDF2 of the password gives the check value the settings keep (PWD) and, beside it, the data key,
        // which becomes DataSK: the stored value never reveals the key
        internal static string VerifyPassword(string pwd, string salt)
        {
            byte[] derived = Rfc2898DeriveBytes.Pbkdf2(pwd, Encoding.UTF8.GetBytes(salt), Iterations, HashAlgorithmName.SHA256, 64);
            DataSK = Base32.Encode(derived[32..], false);
            return Base32.Encode(derived[..32], false);
        }
    }
}
