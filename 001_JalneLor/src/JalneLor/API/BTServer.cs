/*
 * Uploads one measurement's results. Upload compresses the results, protects the compressed bytes
 * with the given key, and wraps them with the measurement time in a ResultsPayload. It posts the
 * payload as JSON to a URL read from settings, or a built-in default, through one shared static
 * HttpClient, blocking on each async call. A success response body is parsed as an integer ID; a
 * non-success status or any logged exception returns 0.
 */
using JalneLor.Crypto;
using JalneLor.Device;
using System;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;

namespace JalneLor.API
{
    internal class BTServer
    {
        private static readonly HttpClient client = new HttpClient();
        private static string UploadUrl => Model.DBSettings.GetKey("RESULTS_URL") ?? "https://api.results-service.example/results/upload";

        internal static int Upload(BIAMeasurement m, BIADataResults r, string dbKey)
        {
            try
            {
                var b = Compression.CompressAsync(r, CompressionLevel.Fastest).GetAwaiter().GetResult();
                // Protection runs after compression, so a reader must unprotect before
                // decompressing.
                b = ArrayProtector.ProtectSimple(b, dbKey);
                var payload = new ResultsPayload()
                {
                    Results = b,
                    Time = m.Time,
                    Type = 0,
                    SubType = 0,
                    Token = "YOUR_API_TOKEN",
                };

                var response = client.PostAsJsonAsync(UploadUrl, payload).GetAwaiter().GetResult();

                // Check if the request was successful
                if (response.IsSuccessStatusCode)
                {
                    // Parse and return the ID from the response
                    var idResult = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    // A body that is not a plain integer throws FormatException, which the catch
                    // below turns into 0.
                    return int.Parse(idResult);
                }
                else
                {
                    // Handle non-successful response
                    return 0;
                }
            }
            catch (Exception e)
            {
                Errors.Log("Upload", e);
                return 0;
            }
        }
    }

    public class ResultsPayload
    {
        /// <summary>
        /// Holds the compressed then protected bytes, which System.Text.Json writes as a base64
        /// string.
        /// </summary>
        public byte[] Results { get; set; }
        public int Type { get; set; }
        public int SubType { get; set; }
        public DateTime Time { get; set; }
        public string Token { get; set; }
    }
}
