using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using brabetra.Data;
using System.Buffers;
using System.IO;
using System.Text.Json;

using System.IO.Compression;

internal class Compressor
{
    internal static byte[] Compress(byte[] i, CompressionLevel x =  CompressionLevel.Optimal)
    {
        byte[] comp = new byte[0];
        using(MemoryStream outStream = new MemoryStream())
        using(BrotliStream compressionStream = new BrotliStream(outStream, x, true))
        {
            compressionStream.Write(i, 0, i.Length);
            compressionStream.Dispose();
            comp = outStream.ToArray();
        }

        return comp;

    }

    internal static byte[] Decompress(byte[] i)
    {
        using (var dataStream = new MemoryStream(i))
        using (var decompressionStream = new BrotliStream(dataStream, CompressionMode.Decompress))
        {
            using (var resultStream = new MemoryStream())
            {
                decompressionStream.CopyTo(resultStream);
                return resultStream.ToArray();
            }
        }
    }


}
