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
    internal static byte[] Compress(byte[] data, CompressionLevel level =  CompressionLevel.Optimal)
    {
        using(MemoryStream outStream = new MemoryStream())
        using(BrotliStream compressionStream = new BrotliStream(outStream, level, true))
        {
            compressionStream.Write(data, 0, data.Length);
            compressionStream.Dispose();
            return outStream.ToArray();
        }

    }

    internal static byte[] Decompress(byte[] compressed)
    {
        using (var dataStream = new MemoryStream(compressed))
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
