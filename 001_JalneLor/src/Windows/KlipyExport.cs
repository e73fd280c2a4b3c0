/*
 * Builds plain-text exports from the client database. Both methods read non-deleted clients
 * without change tracking and call Load on each in parallel before reading PrivateData.Identifier.
 * GetCsv walks a fixed list of identifiers and writes two semicolon-separated rows of segment
 * impedances per client, comparing that client's first two BIA records. GetClList returns all
 * identifiers, one per line.
 */
using ClosedXML.Excel;
using DocumentFormat.OpenXml.Wordprocessing;
using Microsoft.EntityFrameworkCore;
using JalneLor.Components;
using JalneLor.Device;
using JalneLor.Helpers;
using JalneLor.Model;
using JalneLor.Windows;
using QRCoder;
using System.Data;
using System.Drawing.Printing;
using System.Text;
using System.Windows;
using System.Windows.Forms;

namespace JalneLor.Windows
{
    public class KlipyExport
    {
        /// <summary>
        /// Sets the row order of GetCsv; each entry is matched against PrivateData.Identifier.
        /// </summary>
        private static string[] reorderedNames = ["Pat Lor", "Vera Ma", "Karel N", "Hugo N", "Irena N", "Jana N", "Lenka Zu", "Jana", "Marek T"];

        public static async Task<string> GetCsv()
        {
            using var db = DB.GetModel();
            var clients = await db.Clients.AsNoTracking()
                .Include(x => x.Sessions).ThenInclude(x => x.HRPs)
                .Include(x => x.Sessions).ThenInclude(x => x.BIAs)
                .Where(x => !x.Smazano)
                .ToListAsync();
            await Task.Run(() => Parallel.ForEach(clients, c => c.Load()));

            var b = new StringBuilder();
            foreach (var n in reorderedNames)
            {
                // Non-deleted sessions are sorted by Identifier and their BIA records flattened,
                // so l and m are the first two BIA records in that order. Each client therefore
                // needs at least two.
                var biaS = clients.FirstOrDefault(x => x.PrivateData.Identifier == n).Sessions.Where(s => !s.Smazano).OrderBy(x => x.Identifier).SelectMany(x => x.BIAs).ToList();
                var biaL = biaS[0];
                var biaM = biaS[1];
                var l = biaL.GetData<BIAData>();
                var m = biaM.GetData<BIAData>();
                // Row one holds left arm, left leg and trunk impedance at 5, 50 and 500, each
                // value from l followed by the same value from m: 18 values.
                b.AppendLine($"{l.GetImp(BiaSegmentName.LeftArm, 5)};{m.GetImp(BiaSegmentName.LeftArm, 5)};{l.GetImp(BiaSegmentName.LeftArm, 50)};{m.GetImp(BiaSegmentName.LeftArm, 50)};{l.GetImp(BiaSegmentName.LeftArm, 500)};{m.GetImp(BiaSegmentName.LeftArm, 500)};{l.GetImp(BiaSegmentName.LeftLeg, 5)};{m.GetImp(BiaSegmentName.LeftLeg, 5)};{l.GetImp(BiaSegmentName.LeftLeg, 50)};{m.GetImp(BiaSegmentName.LeftLeg, 50)};{l.GetImp(BiaSegmentName.LeftLeg, 500)};{m.GetImp(BiaSegmentName.LeftLeg, 500)};{l.GetImp(BiaSegmentName.Trunk, 5)};{m.GetImp(BiaSegmentName.Trunk, 5)};{l.GetImp(BiaSegmentName.Trunk, 50)};{m.GetImp(BiaSegmentName.Trunk, 50)};{l.GetImp(BiaSegmentName.Trunk, 500)};{m.GetImp(BiaSegmentName.Trunk, 500)};");
                // Row two holds right arm and right leg in the same pattern, 12 values, then seven
                // semicolons. That gives it 18 separators like row one, with the trunk columns
                // left empty.
                b.AppendLine($"{l.GetImp(BiaSegmentName.RightArm, 5)};{m.GetImp(BiaSegmentName.RightArm, 5)};{l.GetImp(BiaSegmentName.RightArm, 50)};{m.GetImp(BiaSegmentName.RightArm, 50)};{l.GetImp(BiaSegmentName.RightArm, 500)};{m.GetImp(BiaSegmentName.RightArm, 500)};{l.GetImp(BiaSegmentName.RightLeg, 5)};{m.GetImp(BiaSegmentName.RightLeg, 5)};{l.GetImp(BiaSegmentName.RightLeg, 50)};{m.GetImp(BiaSegmentName.RightLeg, 50)};{l.GetImp(BiaSegmentName.RightLeg, 500)};{m.GetImp(BiaSegmentName.RightLeg, 500)};;;;;;;");
            }
            return b.ToString(); 
        }

        public static async Task<string> GetClList()
        {
            using var db = DB.GetModel();
            var clients = await db.Clients
                .AsNoTracking()
                .Where(x => !x.Smazano)
                .ToListAsync();
            await Task.Run(() => Parallel.ForEach(clients, c => c.Load()));
            // Identifiers are joined with a newline in the order the query returned them.
            return string.Join("\n", clients.Select(x => x.PrivateData.Identifier));
        }
    }
}
