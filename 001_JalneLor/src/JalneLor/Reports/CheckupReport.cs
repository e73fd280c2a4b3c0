/*
 * Declares an async ShowPDF for a client and session whose body does no work.
 */
using JalneLor.Analysis;
using JalneLor.Device;
using JalneLor.Model;
using System.Data.SqlTypes;
using System.Threading.Tasks;

namespace JalneLor.Reports
{
    class CheckupReport : BaseReport
    {

        internal static async Task ShowPDF(Client c, Session s)
        {
        }

    }
}
