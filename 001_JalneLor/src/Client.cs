/*
 * Client entity whose personal details live in ClientPrivate, stored as JSON that is compressed
 * and protected in the Private column. PrivateData decrypts Private on first read and caches the
 * result. Its setter caches the new object and rewrites Private at once, using SecureData.DataSK
 * when present and a fixed fallback otherwise, and records that choice in IsPP. Tooltip, GetAge,
 * ToString and GenderStr all read through PrivateData, so any of them can trigger the first
 * decryption.
 */
using Microsoft.EntityFrameworkCore;
using JalneLor.Crypto;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.IO.Compression;
using System.Text;
using System.Text.Json;

namespace JalneLor
{
    internal class ClientPrivate
    {
        public string? Jmeno { get; set; }
        public string? Prijmeni { get; set; }
        public string? Titul { get; set; }
        public DateTime? Narozen { get; set; }
        public Pohlavi? Pohlavi { get; set; }
        public string? Email { get; set; }
        public string? Telefon { get; set; }
        public string? Adresa { get; set; }
        public string? RC { get; set; }
        public string? Identifier { get; set; }
        public string? Notes { get; set; }
        public string? Category { get; set; }
        public string Reserved { get; set; }

        internal double GetAge()
        {
            if (Narozen != null)
            {
                // Gives fractional years by dividing elapsed days by 365.4, so 730.8 days yields
                // 2.0; a missing birth date gives 0.
                return (DateTime.Now - Narozen.Value).TotalDays / 365.4;
            }
            return 0;
        }
    }

    [Index(nameof(Fingerprint))]
    public class Client
    {
        /// <summary>
        /// Cache for PrivateData; changing a property on the cached object does not update Private
        /// until the whole object is assigned back.
        /// </summary>
        [NotMapped]
        private ClientPrivate _privateData;

        public int Id { get; set; }
        public bool IsPP { get; set; }
        public DateTime Zalozen { get; set; }
        public byte[] Private { get; set; }
        public bool Smazano { get; set; }

        [MaxLength(64)]
        public string? Fingerprint { get; set; }

        public virtual ICollection<Session> Sessions { get; set; }

        [NotMapped]
        internal ClientPrivate PrivateData
        {
            get
            {
                if (_privateData == null) 
                {
                    // Zalozen.Ticks feeds the protection, so Zalozen must keep the value it had
                    // when Private was written.
                    var compressedData = ArrayProtector.Unprotect(Private, Zalozen.Ticks.ToString(), IsPP ? SecureData.DataSK : "Client");
                    var decompressedData = Compression.Decompress(compressedData);
                    _privateData = JsonSerializer.Deserialize<ClientPrivate>(Encoding.UTF8.GetString(decompressedData));
                }
                return _privateData;
            }
            set
            {
                _privateData = value;
                string jsonString = JsonSerializer.Serialize(value);
                byte[] compressedData = Compression.Compress(Encoding.UTF8.GetBytes(jsonString), CompressionLevel.Optimal);
                IsPP = SecureData.DataSK != null;
                Private = ArrayProtector.Protect(compressedData, Zalozen.Ticks.ToString(), SecureData.DataSK ?? "Client");
            }
        }

        [NotMapped]
        public string? Tooltip
        {
            get 
            {
                // Category then Notes, one per line; the text is empty when both are missing.
                var sb = new StringBuilder();
                if (!string.IsNullOrEmpty(PrivateData?.Category))
                    sb.AppendLine(PrivateData.Category);
                if (!string.IsNullOrEmpty(PrivateData?.Notes))
                    sb.AppendLine(PrivateData.Notes);
                return sb.ToString();
            }
        }

        internal float GetAge()
        {
            // Whole years: the year difference, minus one when this year's birthday is still
            // ahead, so a June birth checked in March 24 calendar years later gives 23.
            if (PrivateData.Narozen != null)
                return DateTime.Today.Year - PrivateData.Narozen.Value.Year - (DateTime.Today < PrivateData.Narozen.Value.Date.AddYears(DateTime.Today.Year - PrivateData.Narozen.Value.Year) ? 1 : 0);
            return 0;
        }

        public override string ToString()
        {
            // The + binds tighter than ??, so a null Identifier yields Prijmeni and Jmeno joined
            // by a space, while an empty Identifier is returned as is.
            return PrivateData.Identifier ?? PrivateData.Prijmeni + " " + PrivateData.Jmeno;
        }

        internal void Load()
        {
            if (PrivateData?.Identifier == "")
            {
                Console.WriteLine($"{Id}: EMPTY");
            }
        }

        internal string GenderStr()
        {
            // Only Zena and Muz map to text; null or any other value returns an empty string.
            if (PrivateData?.Pohlavi != null)
            {
                switch (PrivateData.Pohlavi)
                {
                    case Pohlavi.Zena:
                        return "žena";
                    case Pohlavi.Muz:
                        return "muž";
                }
            }
            return "";
        }
    }
}
