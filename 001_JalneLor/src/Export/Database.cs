/*
 * Moves clients, with their sessions and BIA and HRP measurements, between the database and
 * protected export files. Export loads the data untracked, clears the back-references, compresses
 * the list, protects it with the "export" purpose and this type's name, then writes the bytes.
 * Import reverses those steps and then merges. Unknown clients are added whole. For known clients,
 * only new sessions are added, and incoming measurements fill only existing sessions that have
 * none. The file-level methods log exceptions instead of throwing them.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.Win32;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Automation.Peers;

namespace JalneLor.Export
{
    internal class Database
    {
        /// <summary>
        /// Merges incoming clients into the database and saves once at the end. All ids are reset
        /// to zero so the incoming objects are inserted as new rows and do not collide with
        /// existing keys.
        /// </summary>
        internal static async Task Import(List<Client> clients, string fingerprint = null)
        {
            using BTModelBase db = DB.GetModel();

            // This is an untracked snapshot of non-deleted clients, used only for matching in
            // memory. A match is then reloaded as a tracked entity.
            List<Client> dbClients = await db.Clients.AsNoTracking().Where(x => !x.Smazano).ToListAsync();

            foreach (var client in clients)
            {
                client.Id = 0;
                foreach (var session in client.Sessions)
                {
                    session.Id = 0;
                    if (session.BIAs != null)
                        foreach (var bia in session.BIAs) bia.Id = 0;
                    if (session.HRPs != null)
                        foreach (var hrp in session.HRPs) hrp.Id = 0;
                }

                // A match needs the same identifier and the same birth year. If both birth dates
                // are missing, the two null years compare equal and the clients still match.
                Client? dbClientSearch = dbClients.FirstOrDefault(x => !x.Smazano && x.PrivateData.Identifier == client.PrivateData.Identifier && x.PrivateData.Narozen?.Year == client.PrivateData?.Narozen?.Year);

                Client? dbClient;
                // If nothing matched by identifier, the code falls back to a client with the same
                // Zalozen value. This lookup does not exclude deleted clients.
                if (dbClientSearch != null)
                    dbClient = await db.Clients.FirstOrDefaultAsync(x => x.Id == dbClientSearch.Id);
                else
                    dbClient = await db.Clients.FirstOrDefaultAsync(x => x.Zalozen == client.Zalozen);

                if (dbClient == null)
                {
                    db.Clients.Add(client);
                }
                else
                    foreach (var session in client.Sessions)
                    {
                        // Attaching the session to the tracked client makes it a child of the
                        // existing row instead of inserting a copy of the client.
                        session.Client = dbClient;
                        session.Fingerprint = fingerprint;
                        // A session counts as new when this client has no non-deleted session with
                        // the same Date.
                        if (!await db.Sessions.AnyAsync(x => x.Date == session.Date && x.Client.Id == dbClient.Id && !x.Smazano && !x.Client.Smazano))
                        {
                            db.Sessions.Add(session);
                        }
                        else
                        {
                            // The existing session is loaded tracked with its measurements, so
                            // anything added to its collections below is inserted on save.
                            Session s = await db.Sessions.Include(x => x.HRPs).Include(x => x.BIAs).FirstOrDefaultAsync(x => x.Date == session.Date && x.ClientId == dbClient.Id);
                            // Incoming BIA measurements are copied only into a session that has
                            // none. If the session already has any, the incoming ones are dropped.
                            // HRP measurements follow the same rule below.
                            if (s.BIAs == null || s.BIAs.Count == 0)
                            {
                                if (session.BIAs?.Count > 0)
                                {
                                    s.BIAs ??= new HashSet<BIAMeasurement>();
                                    foreach (var bia in session.BIAs)
                                    {
                                        bia.Fingerprint = fingerprint;
                                        s.BIAs.Add(bia);
                                    }
                                }
                            }
                            if (s.HRPs == null || s.HRPs.Count == 0)
                            {
                                if (session.HRPs?.Count > 0)
                                {
                                    s.HRPs ??= new HashSet<HRPMeasurement>();
                                    foreach (var hrp in session.HRPs)
                                    {
                                        hrp.Fingerprint = fingerprint;
                                        s.HRPs.Add(hrp);
                                    }
                                }
                            }
                        }
                    }

            }



            await db.SaveChangesAsync();
        }

        /// <summary>
        /// Reads a file written by SaveExport, unprotects it with the same purpose strings,
        /// decompresses it to a client list and merges it without a fingerprint. Any failure is
        /// logged and swallowed, so the caller cannot tell whether anything was imported.
        /// </summary>
        internal static async Task Import(string fileName)
        {
            try
            {
                byte[] bytes = await File.ReadAllBytesAsync(fileName);
                var cli = await Compression.DecompressAsync<List<Client>>(Crypto.ArrayProtector.Unprotect(bytes, "export", typeof(Database).ToString()));
                await Import(cli);
            }
            catch (Exception ex)
            {
                await Errors.LogAsync(null, ex, false);
            }

        }

        /// <summary>
        /// No Smazano filter is applied, so clients marked deleted are exported too. Sessions are
        /// included twice so that both HRPs and BIAs get loaded.
        /// </summary>
        internal static async Task ExportAll(string fileName)
        {
            try
            {
                using BTModelBase db = DB.GetModel();
                var clients = await db.Clients
                    .AsNoTracking()
                    .Include(x => x.Sessions)
                    .ThenInclude(x => x.HRPs)
                    .Include(x => x.Sessions)
                    .ThenInclude(x => x.BIAs)
                    .ToListAsync();
                await SaveExport(fileName, clients);
            }
            catch (Exception ex)
            {
                await Errors.LogAsync(null, ex, false);
            }
        }

        internal static async Task Export(string fileName, Client client)
        {
            try
            {
                using BTModelBase db = DB.GetModel();
                // A null client gives id 0. If no row matches, a list holding null reaches
                // SaveExport, and the exception it raises there is caught and logged.
                int id = client?.Id ?? 0;
                var cl = await db.Clients
                       .AsNoTracking()
                       .Include(x => x.Sessions)
                       .ThenInclude(x => x.HRPs)
                       .Include(x => x.Sessions)
                       .ThenInclude(x => x.BIAs)
                    .FirstOrDefaultAsync(x => x.Id == id);
                await SaveExport(fileName, new List<Client>() { cl! });
            }
            catch (Exception ex)
            {
                await Errors.LogAsync(null, ex, false);
            }
        }


        /// <summary>
        /// Clearing the session-to-client and measurement-to-session references leaves a tree
        /// without cycles for serialization. The entities were loaded untracked, so this does not
        /// change the database.
        /// </summary>
        private static async Task SaveExport(string fileName, List<Client> clients)
        {
            foreach (var client in clients)
            {
                if (client.Sessions != null)
                {
                    foreach (var session in client.Sessions)
                    {                        
                        session.Client = null;                        
                        if (session.HRPs != null)
                        {
                            foreach (var hrp in session.HRPs)
                            {
                                hrp.Session = null;
                            }
                        }                        
                        if (session.BIAs != null)
                        {
                            foreach (var bia in session.BIAs)
                            {
                                bia.Session = null;
                            }
                        }
                    }
                }
            }

            byte[] bytes = await Compression.CompressAsync<List<Client>>(clients, CompressionLevel.Fastest);
            // The purpose strings must match the ones Import passes to Unprotect, or the file
            // cannot be read back.
            bytes = Crypto.ArrayProtector.Protect(bytes, "export", typeof(Database).ToString());
            await File.WriteAllBytesAsync(fileName, bytes);
        }

    }
}
