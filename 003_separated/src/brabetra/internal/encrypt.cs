using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using brabetra.Data;
using System.Buffers;
using System.IO;
using System.Text.Json;

using System.IO.Compression;

internal class CryptoHelper
{
    internal static string KeyText = ResourceStrings.GetResourceString(34056);
    private static readonly byte[] KeyBytes = FromHex(KeyText);

    internal static byte[] Encrypt(byte[] i, string x, string a)
    {
        byte[] comp = new byte[0];
        byte[] salt = DeriveKey(KeyBytes, a + DateTime.UtcNow.Hour, 256);
        byte[] seed = Encoding.UTF8.GetBytes(x);
        byte[] tag = new byte[16];
        byte[] resTemp = new byte[i.Length];
        byte[] nonce = new byte[12];


        RandomNumberGenerator.Fill(nonce);
        using (AesGcm aesGcm = new AesGcm(salt)) {

            aesGcm.Encrypt(nonce, i, resTemp, tag, seed);
        } 


        using (MemoryStream outStreamComp = new MemoryStream())
        {
            outStreamComp.Write(nonce, 0, nonce.Length);
            outStreamComp.Write(tag, 0, tag.Length);
            outStreamComp.Write(resTemp, 0, resTemp.Length);
            comp = outStreamComp.ToArray();
        }
        return comp;
    }

    internal static byte[] Decrypt(byte[] i, string x, string a)
    {
        byte[] salt = DeriveKey(KeyBytes, a + DateTime.UtcNow.Hour, 256);
        byte[] aux = i;

        byte[] nonce = new byte[12];
        byte[] tag = new byte[16];
        byte[] data = new byte[aux.Length - nonce.Length - tag.Length];
        byte[] seed = Encoding.UTF8.GetBytes(x);
        Buffer.BlockCopy(aux, 0, nonce, 0, nonce.Length);
        Buffer.BlockCopy(aux, nonce.Length, tag, 0, tag.Length);
        Buffer.BlockCopy(aux, nonce.Length + tag.Length, data, 0, data.Length);
        byte[] res = new byte[data.Length];


        using (AesGcm aesGcm = new AesGcm(salt))
        {

            aesGcm.Decrypt(nonce, data, tag, res, seed);

        }

        return res;
    }



    internal static byte[] FromHex(string i)
    {

        switch(i.Length % 2)
        {
            case 1:
                throw new Exception("Unable to read data");              
            default:
                var temp = new byte[i.Length >> 1];
                for (var l = 0; l < i.Length >> 1; l++)
                {
                    temp[l] = (byte)((HexValue(i[l << 1]) << 4) +
                        (HexValue(i[(l << 1) + 1])));
                }
                return temp;
        }
    }

    internal static int HexValue(char i) => i - (i < 58 ? 48 : 55);

    internal static byte[] DeriveKey(byte[] i, string x, int a = 256)
    {
        int aux = a;

        if (aux > 256)
        {
            a = 256;
        }
        using (var sha = System.Security.Cryptography.SHA256.Create())
        using (var hmac = new System.Security.Cryptography.HMACSHA256(sha.ComputeHash(Encoding.UTF8.GetBytes(x)))) {
            return hmac.ComputeHash(sha.ComputeHash(i)).Take(a >> 3).ToArray();
        }
    }
}
