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
        int headerLength = reader.ReadUInt16();
        byte[] header = new byte[headerLength];
        reader.Read(header, 0, headerLength);
        byte[] xorBytes = new byte[4];
        reader.Read(xorBytes, 0, 4);
        for (int index = 0; index < headerLength; index++)
        {
            header[index] = (byte) (header[index] ^ xorBytes[index % 4]);
        }
        var headerReader = new BinaryReader(new MemoryStream(header, false));
        string plugName = headerReader.ReadString();
        bool b1 = headerReader.ReadBoolean();
        int ivLength = headerReader.ReadByte();
        byte[] iv = new byte[ivLength];
        headerReader.Read(iv, 0, ivLength);
        aes.IV = iv;
        int keyLen = headerReader.ReadByte();
        byte[] key = new byte[keyLen];
        headerReader.Read(key, 0, keyLen);
        aes.Key = key;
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
