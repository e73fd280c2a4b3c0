using System.Text;

namespace JalneLor.Crypto
{
    // RFC 4648 base32, the program's encoding for keys and codes
    internal static class Base32
    {
        private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

        internal static string Encode(byte[] data, bool padding)
        {
            var sb = new StringBuilder();
            int buffer = 0, bits = 0;
            foreach (byte b in data)
            {
                buffer = (buffer << 8) | b;
                bits += 8;
                while (bits >= 5)
                {
                    sb.Append(Alphabet[(buffer >> (bits - 5)) & 31]);
                    bits -= 5;
                }
            }
            if (bits > 0)
                sb.Append(Alphabet[(buffer << (5 - bits)) & 31]);
            if (padding)
                while (sb.Length % 8 != 0)
                    sb.Append('=');
            return sb.ToString();
        }

        internal static byte[] Decode(string text)
        {
            var result = new List<byte>();
            int buffer = 0, bits = 0;
            foreach (char c in text.Trim().TrimEnd('=').ToUpperInvariant())
            {
                int value = Alphabet.IndexOf(c);
                if (value < 0)
                    throw new FormatException($"Neplatný znak base32: {c}");
                buffer = (buffer << 5) | value;
                bits += 5;
                if (bits >= 8)
                {
                    result.Add((byte)(buffer >> (bits - 8)));
                    bits -= 8;
                }
            }
            return result.ToArray();
        }
    }
}
