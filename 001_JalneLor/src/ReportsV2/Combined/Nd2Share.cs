using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using JalneLor.Model;

namespace JalneLor.ReportsV2.Combined
{
    /// <summary>
    /// Odkaz na souhrnný report online: data reportu se odešlou na server WelroBex (nastavení ND2_URL),
    /// který je uloží a vrátí odkaz; stejný report (stejné ReportId) dostane stejný odkaz.
    /// </summary>
    internal static class Nd2Share
    {
        private static readonly HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        /// <summary>Odkaz na report, nebo null (server nenastaven, nedostupný, nebo není co sdílet).</summary>
        internal static async Task<string> GetOrCreateLinkAsync(CombinedReportData data, BIAMeasurement bia, HRPMeasurement hrv, DYNMeasurement dyn)
        {
            try
            {
                string server = await DBSettings.GetKeyAsync("ND2_URL");
                if (string.IsNullOrWhiteSpace(server) || data == null || (bia == null && hrv == null && dyn == null))
                    return null;

                var response = await client.PostAsJsonAsync(server.TrimEnd('/') + "/reports", data);
                if (!response.IsSuccessStatusCode)
                    return null;

                string link = (await response.Content.ReadAsStringAsync()).Trim();
                return Uri.IsWellFormedUriString(link, UriKind.Absolute) ? link : null;
            }
            catch (Exception e)
            {
                Errors.Log("Sdílení souhrnného reportu", e);
                return null;
            }
        }
    }
}
