/*
 * Database entity for one HRP measurement, stored like the BIA entity. Raw data and results are
 * serialized to JSON, compressed and protected with a key chosen by IsPP and the Time.Ticks
 * string. LoadResults computes missing results from Data, as HRV or PPG results depending on the
 * measurement type, and stores them through SetResults without saving to the database. GetPdfName
 * builds the report file name.
 */
using OxyPlot;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using JalneLor.Analysis;
using JalneLor.Device;
using JalneLor.Crypto;
using JalneLor.License;

namespace JalneLor
{
    [Index(nameof(Fingerprint))]
    public class HRPMeasurement
    {
        public int Id { get; set; }

        public DateTime Time { get; set; }
        public string? Note { get; set; }

        public HRPType Type { get; set; }
        public BTestFlags Flags { get; set; }
        public HRPDefaultAnalysis Analysis { get; set; }
        public byte[]? Data { get; set; }
        public byte[]? Results { get; set; }
        public bool Smazano { get; set; }
        public int Priority { get; set; }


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

        internal void SetData<T>(T results)
        {
            String jsonString = JsonSerializer.Serialize(results);
            // Raw data uses the fastest compression level, while results use the optimal level.
            byte[] compressedData = Compression.Compress(Encoding.UTF8.GetBytes(jsonString), CompressionLevel.Fastest);
            IsPP = SecureData.DataSK != null;
            Data = ArrayProtector.Protect(compressedData, Time.Ticks.ToString(), SecureData.DataSK ?? "NK");
            License = Globals.EncodeCurrent(Time);
        }

        internal T GetData<T>()
        {
            var compressedData = ArrayProtector.Unprotect(Data, Time.Ticks.ToString(), IsPP  ? SecureData.DataSK : "NK");
            var decompressedData = Compression.Decompress(compressedData);
            return JsonSerializer.Deserialize<T>(Encoding.UTF8.GetString(decompressedData));
        }

        internal void SetResults<T>(T results)
        {
            String jsonString = JsonSerializer.Serialize(results);
            byte[] compressedData = Compression.Compress(Encoding.UTF8.GetBytes(jsonString), CompressionLevel.Optimal);
            // IsPP is decided here only when no Data exists; otherwise results reuse the key
            // choice made for Data, so both payloads are read back with the same key.
            if (Data == null) IsPP = SecureData.DataSK != null;
            Results = ArrayProtector.Protect(compressedData, Time.Ticks.ToString(), IsPP ? SecureData.DataSK : "NK");
        }

        internal T GetResults<T>()
        {
            if (Results == null) return default;
            var compressedData = ArrayProtector.Unprotect(Results, Time.Ticks.ToString(), IsPP ? SecureData.DataSK : "NK");
            var decompressedData = Compression.Decompress(compressedData);
            return JsonSerializer.Deserialize<T>(Encoding.UTF8.GetString(decompressedData));
        }

        internal async Task<bool> LoadResults(Session session, Client client, HRPMeasurement measurement)
        {
            // Runs only when raw data exists and no results are stored yet; the type and analysis
            // come from the measurement argument, while the data decoded belongs to this instance.
            if( Data != null && Results == null && measurement.Type == HRPType.HRV )
            {
                HRVResults? results;
                // HRV_L_S_L and HRV_Ewing store a list of BTRawData recordings, and every other
                // analysis stores a single BTRawData; reading with the other shape makes
                // JsonSerializer throw.
                if (measurement.Analysis is HRPDefaultAnalysis.HRV_L_S_L or HRPDefaultAnalysis.HRV_Ewing )
                    results = await HRVResults.Create(this.GetData<List<BTRawData>>(), session, client, measurement);
                else
                    results = await HRVResults.Create(this.GetData<BTRawData>(), session, client, measurement);
                // A null result from Create returns false and leaves Results empty, so a later
                // call tries again.
                if(results != null)
                {
                    this.SetResults(results);
                }
                else
                {
                    return false;
                }
                return true;
            }

            if (Data != null && Results == null && measurement.Type == HRPType.PPG)
            {
                var results = await PPGResults.Create(this.GetData<BTRawData>(), session, client, measurement);
                if (results != null)
                {
                    this.SetResults(results);
                }
                else
                {
                    return false;
                }
                return true;
            }

            // Other types, missing Data or already stored Results all return false.
            return false;
        }

        internal string GetPdfName(string? suffix = null)
        {
            // The time part goes down to the second, so two measurements in the same second with
            // the same suffix get the same name.
            if (suffix == null)
                return $"HRV_{Time:yyyy_MM_dd_HH_mm_ss}.pdf";
            else
                return $"HRV_{suffix}_{Time:yyyy_MM_dd_HH_mm_ss}.pdf";
        }
    }
}
