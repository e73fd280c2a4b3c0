/*
 * Declares an async ShowPDF taking BIA results, client and session; its body does no work and
 * completes at once.
 */
using MathNet.Numerics.Distributions;
using JalneLor.Analysis;
using JalneLor.Device;
using JalneLor.Model;
using System.Data.SqlTypes;
using System.Threading.Tasks;

namespace JalneLor.Reports
{
    class BiaReport: BaseReport
    {

        internal static async Task ShowPDF(BIADataResults results, Client c,Session s)
        {
        }

    }
}
