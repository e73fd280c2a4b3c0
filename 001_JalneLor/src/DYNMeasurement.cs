using System.ComponentModel.DataAnnotations;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using JalneLor.Crypto;
using JalneLor.License;

namespace JalneLor
{
    // A grip-strength or endurance test of the dynamometer (modelled on HRPMeasurement).
    [Index(nameof(Fingerprint))]
    public class DYNMeasurement
    {
        public int Id { get; set; }
        public DateTime Time { get; set; }
        public string? Note { get; set; }
        public bool Smazano { get; set; }
        public int Priority { get; set; }

        public DYNType Type { get; set; }
        public DynHand Hand { get; set; }
        public int HandlePositionMm { get; set; }

        public byte[]? Data { get; set; }
        public byte[]? Results { get; set; }

        public bool IsPP { get; set; }

        [MaxLength(32)]
        public string? Firmware { get; set; }
        [MaxLength(32)]
        public string? Software { get; set; }
        [MaxLength(32)]
        public string? DeviceSN { get; set; }

        [MaxLength(512)]
        public string? License { get; set; }

        [MaxLength(512)]
        public string? QR { get; set; }

        [MaxLength(64)]
        public string? Fingerprint { get; set; }

        public int SessionId { get; set; }

        public Session Session { get; set; }

        internal void SetData<T>(T data)
        {
            Data = Protect(data, CompressionLevel.Fastest);
            License = Globals.EncodeCurrent(Time);
        }

        internal T GetData<T>() => Unprotect<T>(Data);

        internal void SetResults<T>(T results) => Results = Protect(results, CompressionLevel.Optimal);

        internal T GetResults<T>() => Results == null ? default : Unprotect<T>(Results);

        internal string GetPdfName(string? suffix = null)
        {
            if (suffix == null)
                return $"DYN_{Time:yyyy_MM_dd_HH_mm_ss}.pdf";
            return $"DYN_{suffix}_{Time:yyyy_MM_dd_HH_mm_ss}.pdf";
        }

        private byte[] Protect<T>(T value, CompressionLevel level)
        {
            byte[] compressedData = Compression.Compress(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value)), level);
            IsPP = SecureData.DataSK != null;
            return ArrayProtector.Protect(compressedData, Time.Ticks.ToString(), SecureData.DataSK ?? "NK");
        }

        private T Unprotect<T>(byte[] data)
        {
            var decompressedData = Compression.Decompress(ArrayProtector.Unprotect(data, Time.Ticks.ToString(), IsPP ? SecureData.DataSK : "NK"));
            return JsonSerializer.Deserialize<T>(Encoding.UTF8.GetString(decompressedData));
        }
    }
}
