using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.IO.Compression;

class StreamDecryptor
{
    public static MemoryStream DecryptToMemory(Stream input)
    {
        MemoryStream buffer = null;
        BinaryReader reader = new BinaryReader(input);
        Aes aes = Aes.Create();
        bool isEncrypted = reader.ReadBoolean();
        bool isAsync = reader.ReadBoolean();
        int ivLen = reader.ReadUInt16();
        byte[] iv = new byte[ivLen];
        reader.Read(iv, 0, ivLen);
        byte[] xorBytes = new byte[4];
        reader.Read(xorBytes, 0, 4);
        for (int index = 0; index < ivLen; index++)
        {
            iv[index] = (byte) (iv[index] ^ xorBytes[index % 4]);
        }
        var ivs = new BinaryReader(new MemoryStream(iv, false));
        string plugName = ivs.ReadString();
        bool b1 = ivs.ReadBoolean();
        int ivl2 = ivs.ReadByte();
        byte[] iv2 = new byte[ivl2];
        ivs.Read(iv2, 0, ivl2);
        aes.IV = iv2;
        int keyLen = ivs.ReadByte();
        byte[] Key = new byte[keyLen];
        ivs.Read(Key, 0, keyLen);
        aes.Key = Key;
        buffer = new MemoryStream();
        if (isEncrypted)
        {
            var cs = new CryptoStream(input, aes.CreateDecryptor(), CryptoStreamMode.Read);
            try
            {
                if (isAsync)
                {
                    AsyncStreamCopier.CopyToEnd(cs, buffer);
                }
                else
                {
                    CopyStream(cs, buffer);
                }
            }
            finally
            {
                cs?.Dispose();
            }
        }
        else
        {
            if (isAsync)
            {
                AsyncStreamCopier.CopyToEnd(input, buffer);
            }
            else
            {
                CopyStream(input, buffer);
            }
        }
        buffer.Position = 0;
        return buffer;
    }

    static void CopyStream(Stream source, Stream destination)
    {
        int count;
        byte[] buffer = new byte[4096];
        while ((count = source.Read(buffer, 0, buffer.Length)) > 0)
        {
            destination.Write(buffer, 0, count);
        }
    }
}

enum ToggleState
{
    On = 1,
    Off
}
