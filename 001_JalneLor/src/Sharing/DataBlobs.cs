using System.IO.Compression;
using System.Text;
using System.Text.Json;
using Azure.Storage.Blobs;
using JalneLor.Crypto;
using JalneLor.Model;

namespace JalneLor.Sharing
{
    // What the workplaces share lies in Azure Storage, compressed and encrypted with the share code:
    // the shared clients and visits in the container "sharing", the online backups in "backup".
    internal static class DataBlobs
    {
        private const string Salt = "JalneLor.Sharing";

        // the storage account; by default the development storage (azurite on 127.0.0.1)
        internal static string ConnectionString => DBSettings.GetKey("SHARE_STORAGE") ?? "UseDevelopmentStorage=true";

        internal static Task UploadBlob<T>(string path, T value, string key) => UploadAsync("sharing", path, JsonSerializer.SerializeToUtf8Bytes(value), key);

        internal static Task UploadBlobBackup(string path, byte[] data, string key) => UploadAsync("backup", path, data, key);

        internal static async Task<T> DownloadBlob<T>(string path, string key) => JsonSerializer.Deserialize<T>(await DownloadAsync("sharing", path, key));

        // a text message: it goes through the queue itself, as base64
        internal static string EncodeBlob(string text, string key) => Convert.ToBase64String(Encode(Encoding.UTF8.GetBytes(text), key));

        internal static Task<string> DecodeBlob(string text, string key) => Task.FromResult(Encoding.UTF8.GetString(Decode(Convert.FromBase64String(text), key)));

        // names and times of the blobs under the prefix (a share group's "hmac/")
        internal static async Task<List<(string name, DateTimeOffset? date)>> ListBlobs(string prefix)
        {
            var list = new List<(string, DateTimeOffset?)>();
            await foreach (var blob in (await ContainerAsync("sharing")).GetBlobsAsync(prefix: prefix))
            {
                list.Add((blob.Name, blob.Properties.LastModified));
            }
            return list;
        }

        internal static async Task<byte[]> DownloadAsync(string container, string path, string key)
        {
            var result = await (await ContainerAsync(container)).GetBlobClient(path).DownloadContentAsync();
            return Decode(result.Value.Content.ToArray(), key);
        }

        private static async Task UploadAsync(string container, string path, byte[] data, string key)
        {
            await (await ContainerAsync(container)).GetBlobClient(path).UploadAsync(new BinaryData(Encode(data, key)), true);
        }

        private static async Task<BlobContainerClient> ContainerAsync(string name)
        {
            var container = new BlobContainerClient(ConnectionString, name);
            await container.CreateIfNotExistsAsync();
            return container;
        }

        private static byte[] Encode(byte[] data, string key) => ArrayProtector.Protect(Compression.Compress(data, CompressionLevel.Fastest), Salt, key);

        private static byte[] Decode(byte[] data, string key) => Compression.Decompress(ArrayProtector.Unprotect(data, Salt, key));
    }
}
