using System;
using System.Security.Cryptography;
using System.Text;
using brabetra;

internal class LicenseParser
{
    internal static LType Parse(byte[] i)
    {
        try
        {
            Builder.Run(Mapper.Map(EmbeddedData.GetInt(8)));

            byte version = i[0];
            ushort model = BitConverter.ToUInt16(i, 1);
            uint serial = BitConverter.ToUInt32(i, EmbeddedData.GetInt(6));
            byte[] signature = new byte[EmbeddedData.GetInt(9)];
            Buffer.BlockCopy(i, EmbeddedData.GetInt(10), signature, 0, signature.Length);

            for (int pos = EmbeddedData.GetInt(10); pos < EmbeddedData.GetInt(11); pos++)
            {
                i[pos] = 0;
            }

            using (SHA512 sha = SHA512.Create())
            using (HMACSHA512 hmac = new HMACSHA512(sha.ComputeHash(Encoding.UTF8.GetBytes(ResourceStrings.GetResourceString(34214)))))
            {
                byte[] hash = hmac.ComputeHash(i);
                for (int n = 0; n < EmbeddedData.GetInt(9); n++)
                {
                    if (hash[n] != signature[n])
                    {
                        return new LType() { E = 1 };
                    }
                }
            }

            return new LType() { V = version, M = model, S = serial };
        }
        catch
        {
            return new LType() { E = 2 };
        }
    }
}
