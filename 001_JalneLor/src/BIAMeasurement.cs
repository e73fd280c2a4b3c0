/*
 * Database entity for one BIA measurement. It stores raw data and computed results as JSON that is
 * compressed and then protected by ArrayProtector. SetData and SetResults do those steps, and
 * GetData and GetResults reverse them using the same Time.Ticks string and a key chosen by IsPP.
 * SetData should run before SetResults: once Data exists, SetResults keeps the key choice already
 * made. The QR link methods upload the results through BTServer once, then cache the link in QR.
 */
using JalneLor.Analysis;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using JalneLor.Device;
using MathNet.Numerics;
using JalneLor.Crypto;
using JalneLor.License;
using JalneLor.API;
using static QRCoder.PayloadGenerator;

namespace JalneLor
{
    [Index(nameof(Fingerprint))]
    public class BIAMeasurement
    {
        public int Id { get; set; }
        public DateTime Time { get; set; }
        public string? Note { get; set; }
        public bool Smazano { get; set; }

        public int Priority { get; set; }
        public BIAType Type { get; set; }

        public BTestFlags Flags { get; set; }
        public byte[]? Data { get; set; }
        public byte[]? Results { get; set; }

        /// <summary>
        /// True when the payloads were protected with SecureData.DataSK; false means the fixed
        /// fallback key was used, and every read picks its key from this flag.
        /// </summary>
        public bool IsPP { get; set; }

        [MaxLength(32)]
        public string? Firmware { get; set; }
        [MaxLength(32)]
        public string? Software { get; set; }
        [MaxLength(32)]
        public string? DeviceSN { get; set; }

        [MaxLength(512)]
        public string? License { get; set; }

        // Pokud je nastaveno, tak již byl nahrán na server BT
        [MaxLength(512)]
        public string? QR { get; set; }

        [MaxLength(64)]
        public string? Fingerprint { get; set; }

        public int SessionId { get; set; }

        public Session Session { get; set; }

        /// <summary>
        /// A QR_SHORT_URL value in the settings overrides the built-in base for short links.
        /// </summary>
        private static string QrShortUrl => Model.DBSettings.GetKey("QR_SHORT_URL") ?? "https://r.reports.example/";
        private static string QrUrl => Model.DBSettings.GetKey("QR_URL") ?? "https://report.reports.example/r.php";

        /// <summary>
        /// Returns null both when no results are stored and when reading or deserializing them
        /// throws, so callers cannot tell the two cases apart.
        /// </summary>
        internal BIADataResults GetBiaResults()
        {
            try
            {
                return GetResults<BIADataResults>();
            }
            catch
            {
                return null;
            }
        }

        internal void SetData<T>(T results)
        {
            String jsonString = JsonSerializer.Serialize(results);
            byte[] compressedData = Compression.Compress(Encoding.UTF8.GetBytes(jsonString), CompressionLevel.Optimal);
            IsPP = SecureData.DataSK != null;
            // Time.Ticks is passed on both write and read, so Time must keep the value it had when
            // Data or Results were stored.
            Data = ArrayProtector.Protect(compressedData, Time.Ticks.ToString(), SecureData.DataSK ?? "NK");
            License = Globals.EncodeCurrent(Time);
        }

        internal T GetData<T>()
        {
            var compressedData = ArrayProtector.Unprotect(Data, Time.Ticks.ToString(), IsPP ? SecureData.DataSK : "NK");
            var decompressedData = Compression.Decompress(compressedData);
            return JsonSerializer.Deserialize<T>(Encoding.UTF8.GetString(decompressedData));
        }

        internal void SetResults<T>(T results)
        {
            String jsonString = JsonSerializer.Serialize(results);
            byte[] compressedData = Compression.Compress(Encoding.UTF8.GetBytes(jsonString), CompressionLevel.Optimal);
            if (Data == null) IsPP = SecureData.DataSK != null;
            Results = ArrayProtector.Protect(compressedData, Time.Ticks.ToString(), IsPP ? SecureData.DataSK : "NK");
        }

        internal T GetResults<T>()
        {
            // An absent Results yields default(T), which is null for reference types, instead of
            // an error.
            if (Results == null) return default;
            var compressedData = ArrayProtector.Unprotect(Results, Time.Ticks.ToString(), IsPP ? SecureData.DataSK : "NK");
            var decompressedData = Compression.Decompress(compressedData);
            return JsonSerializer.Deserialize<T>(Encoding.UTF8.GetString(decompressedData));
        }

        internal string GetPdfName(string suffix = null)
        {
            if (suffix == null)
                return $"BIA_{Time:yyyy_MM_dd_HH_mm_ss}.pdf";
            else
                return $"BIA_{suffix}_{Time:yyyy_MM_dd_HH_mm_ss}.pdf";
        }

        internal string GetOrCreateQrLinkShort()
        {
            // A stored QR means the results were already uploaded, so the cached link is returned
            // without contacting the server.
            if (QR != null)
                return QR;

            using (var db = DB.GetModel())
            {
                // QR is also set on the row found in this new context, because SaveChanges on this
                // context writes only entities it tracks.
                BIAMeasurement entry = db.BIAMeasurements.Find(Id);
                var keyData = Hash.GetBase32KeyShort();
                // The server receives a key made by hashing the Base32 form of keyData, while the
                // link carries keyData itself.
                var key = Base32.Encode(Tools.GetPasswordHash(Base32.Encode(keyData, false), Tools.GetSHA256("SALT_PLACEHOLDER")), false);
                var resultId = BTServer.Upload(this, GetBiaResults(), key);

                // A result id of zero counts as a failed upload: an empty string is returned and
                // nothing is cached, so the next call tries again.
                if (resultId == 0)
                    return "";

                String resultIdBase32 = "";
                // The id goes in front of keyData as two bytes when it fits in UInt16 and as four
                // bytes otherwise, in BitConverter's machine byte order; for example, 300 becomes
                // 0x2C 0x01 on a little-endian machine.
                if (resultId > UInt16.MaxValue)
                {
                    var fullKeyData = new byte[keyData.Length + 4];
                    Array.Copy(BitConverter.GetBytes(resultId), fullKeyData, 4);
                    Array.Copy(keyData, 0, fullKeyData, 4, keyData.Length);
                    resultIdBase32 = Base32.Encode(fullKeyData, false);
                }
                else
                {
                    var fullKeyData = new byte[keyData.Length + 2];
                    Array.Copy(BitConverter.GetBytes((UInt16)resultId), fullKeyData, 2);
                    Array.Copy(keyData, 0, fullKeyData, 2, keyData.Length);
                    resultIdBase32 = Base32.Encode(fullKeyData, false);
                }

                Url generator = new Url(QrShortUrl + resultIdBase32);
                entry.QR = QR = generator.ToString();
                db.SaveChanges();
                return QR;
            }
        }

        internal string GetOrCreateQrLink()
        {
            if (QR != null)
                return QR;

            using (var db = DB.GetModel())
            {
                BIAMeasurement entry = db.BIAMeasurements.Find(Id);
                var key = Hash.GetBase32Key();
                var resultId = BTServer.Upload(this, GetBiaResults(), key);
                if (resultId == 0)
                    return "";
                // The long form puts the id and the whole Base32 key in the query string instead
                // of a packed code.
                Url generator = new Url($"{QrUrl}?id={resultId}&k={key}");
                entry.QR = QR = generator.ToString();
                db.SaveChanges();
                return QR;
            }
        }
    }
}
