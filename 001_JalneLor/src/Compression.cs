using System.IO;
using System.IO.Compression;
using System.Text.Json;

namespace JalneLor
{
    // Brotli, as the plug-in's Compressor; the generic forms carry JSON
    internal static class Compression
    {
        internal static byte[] Compress(byte[] data, CompressionLevel level)
        {
            using (var output = new MemoryStream())
            {
                using (var brotli = new BrotliStream(output, level, true))
                {
                    brotli.Write(data, 0, data.Length);
                }
                return output.ToArray();
            }
        }

        internal static byte[] Decompress(byte[] data)
        {
            using (var brotli = new BrotliStream(new MemoryStream(data), CompressionMode.Decompress))
            using (var output = new MemoryStream())
            {
                brotli.CopyTo(output);
                return output.ToArray();
            }
        }

        internal static async Task<byte[]> CompressAsync<T>(T value, CompressionLevel level)
        {
            using (var output = new MemoryStream())
            {
                using (var brotli = new BrotliStream(output, level, true))
                {
                    await JsonSerializer.SerializeAsync(brotli, value);
                }
                return output.ToArray();
            }
        }

        internal static async Task<T> DecompressAsync<T>(byte[] data)
        {
            using (var brotli = new BrotliStream(new MemoryStream(data), CompressionMode.Decompress))
            {
                return await JsonSerializer.DeserializeAsync<T>(brotli);
            }
        }
    }
}
