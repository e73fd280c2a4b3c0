/*
 * Keeps static state for the chosen client, that client's non-deleted sessions and the selected
 * session, and reads and writes measurements through short-lived database contexts. RefreshAsync
 * has to run first: it stores the client and the list box, loads the sessions with their BIA,
 * HRV/PPG and DYN measurements, and binds them to the list box. Search, add and delete then filter
 * or reload that cached list. The AddNew methods build a measurement from device buffers or passed
 * data, save it, and also attach it to the in-memory session so the UI shows it without a reload.
 * Most methods catch and log exceptions, but UpdateRawData and the AddNew methods let them reach
 * the caller.
 */
using Microsoft.EntityFrameworkCore;
using JalneLor.Analysis;
using JalneLor.Device;
using JalneLor.Device.DynProto;
using JalneLor.License;
using JalneLor.Updater;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Controls;
using static JalneLor.Analysis.BiaPlausibility;

namespace JalneLor.Model
{
    class Sessions
    {
        /// <summary>
        /// Assigned only in RefreshAsync. Most other methods read it as the owner of new sessions
        /// and measurements.
        /// </summary>
        private static Client client;

        /// <summary>
        /// Keyed by HRP measurement Id and filled by LoadHRV_PPG when analysing a recording throws.
        /// A later failure overwrites the entry, and nothing here removes entries.
        /// </summary>
        static internal readonly System.Collections.Generic.Dictionary<int, string> AnalysisErrors = new System.Collections.Generic.Dictionary<int, string>();
        /// <summary>
        /// Volatile, so a flag set on one thread is seen by the others. While it is set,
        /// UpdateAsync(Session) and SearchChanged return without doing anything.
        /// </summary>
        private static volatile bool IsLocked = false;

        static internal void Lock() => IsLocked = true;

        static internal void Unlock() => IsLocked = false;

        /// <summary>
        /// Stays null until the first RefreshAsync query completes. UpdateAsync(Session) and
        /// SearchChanged treat null as "nothing loaded yet" and return.
        /// </summary>
        static List<Session>? sessions = null;

        static Session? session = null;

        /// <summary>
        /// Stored by RefreshAsync so that SearchChanged, ShowAll and DeleteAsnyc can rebind the
        /// same list box later.
        /// </summary>
        static ListBox? lbCheckups;

        /// <summary>
        /// Copied into Note of new BIA and DYN measurements. HRV and PPG measurements are saved
        /// with an empty note instead.
        /// </summary>
        public static string? TmpNote = null; // used for quick settings of note when starting BIA

        /// <summary>
        /// The null-forgiving operator hides the null state: before RefreshAsync has loaded
        /// anything, this returns null.
        /// </summary>
        static internal List<Session> SessionsList => sessions!;

        /// NULL pokud neni vybrana session
        static internal Session? Session
        {
            get { return session; }
            set { session = value; }
        }

        /// Vybrany klient
        static internal Client? Client
        {
            get { return client; }
        }

        /// <summary>
        /// True only when the selected session has height and weight and the client's private data
        /// has birth date and sex. These are the inputs AddNewBiaAndUpdate reads.
        /// </summary>
        static internal bool IsGoodForBia
        {
            get
            {
                if (session != null)
                    if (session?.Vyska != null)
                        if (session?.Hmotnost != null)
                            if (Client?.PrivateData?.Narozen != null)
                                if (Client?.PrivateData?.Pohlavi != null)
                                    return true;
                return false;
            }
        }

        /// <summary>
        /// PPG needs only the session height. Weight and the client's data are not checked.
        /// </summary>
        static internal bool IsGoodForPpg
        {
            get
            {
                if (session != null)
                    if (session?.Vyska != null)
                        return true;
                return false;
            }
        }

        /// <summary>
        /// Rebinds the list box to the client's sessions and keeps the previous selection when it
        /// still fits. With selectNew set, it selects the newest session instead.
        /// </summary>
        static internal async Task RefreshAsync(ListBox listBoxCheckups, Client? selectedClient, bool selectNew = false)
        {
            lbCheckups = listBoxCheckups;
            client = selectedClient;

            try
            {
                using (BTModelBase db = DB.GetModel())
                {
                    // Only non-deleted sessions of the client, newest first, with all three
                    // measurement collections. AsNoTracking leaves these entities detached, so
                    // edits are saved through fresh contexts in the Update methods rather than
                    // through this one.
                    sessions = await (from x in db.Sessions.Include(x => x.HRPs).Include(x => x.BIAs).Include(x => x.DYNs).AsNoTracking() where x.Smazano == false && x.ClientId == client.Id orderby x.Date descending select x).ToListAsync();

                    // Nacitani dat BIA a HRV je skoro to nejvetsi vykon v cele appce - nacitani stovek nebo desitek MB dat z databaze.
                    // Pokud udelame Load jedno za druhym v jednom threadu, je to pomale.
                    // Nejdrive tedy zkusime paralelni analyzu postupne najetych checkupu.
                    await Task.Run(() => Parallel.ForEach(sessions, (Session c) => { c.Load(); }));

                    // The awaits may resume on a pool thread, so the list box is touched only
                    // through its own dispatcher.
                    lbCheckups.Dispatcher.Invoke(() =>
                    {
                        // Read before ItemsSource is replaced, because replacing the source resets
                        // the selection. For example, index 3 with only 2 sessions left gives -1,
                        // which clears the selection.
                        var index = lbCheckups.SelectedIndex;
                        lbCheckups.ItemsSource = new ObservableCollection<Session>(sessions);
                        if (selectNew)
                        {
                            // The list is already sorted by Date descending, so this picks the
                            // same session as the first item.
                            lbCheckups.SelectedItem = sessions.OrderByDescending(x => x.Date).FirstOrDefault();
                        }
                        else
                        {
                            // Vybrany index musime vratit, jinak se po refreshi vyber ztrati.
                            lbCheckups.SelectedIndex = (index < sessions.Count) ? index : -1;
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                // On failure the list box keeps its old source. The sessions field may already
                // hold the new list if the failure came after the query.
                await Errors.LogAsync(null, ex, false);
            }
        }

        /// <summary>
        /// Only Note is copied from the passed measurement. If the Id no longer exists, nothing is
        /// saved and no error is raised.
        /// </summary>
        static internal async Task UpdateAsync(HRPMeasurement m)
        {
            try
            {
                using (BTModelBase db = DB.GetModel())
                {
                    var fromDB = await db.HRPMeasurements.FirstOrDefaultAsync(x => x.Id == m.Id);
                    if (fromDB != null)
                    {
                        fromDB.Note = m.Note;
                        await db.SaveChangesAsync();
                    }
                }
            }
            catch (Exception ex)
            {
                await Errors.LogAsync(null, ex, false);
            }
        }

        /// <summary>
        /// Replaces a recording's raw data, keeping its single or multipart layout. With multipart
        /// false only the first element is stored, and an empty list makes First throw, with no
        /// catch here.
        /// </summary>
        static internal async Task UpdateRawData(int id, List<BTRawData> data, bool multipart)
        {
            using (BTModelBase db = DB.GetModel())
            {
                var fromDB = await db.HRPMeasurements.FindAsync(id);
                if (fromDB != null)
                {
                    // Musi se zachovat format, ktery tam je.
                    if (!multipart)
                    {
                        fromDB.SetData(data.First());
                    }
                    else
                    {
                        fromDB.SetData(data);
                    }
                    // Results is cleared so that results computed from the old data are not kept
                    // next to the new data.
                    fromDB.Results = null;

                    await db.SaveChangesAsync();
                }
            }
            // Runs after the context is disposed and reloads the recordings of the selected
            // session.
            await LoadHRV_PPG(Session);
        }

        /// <summary>
        /// Copies only the listed measurement fields onto the tracked row. Date, Smazano and
        /// ClientId keep their database values.
        /// </summary>
        static internal async Task UpdateAsync(Session session)
        {
            if (sessions == null || IsLocked)
                return;

            try
            {
                using (BTModelBase db = DB.GetModel())
                {
                    var sessionToUpdate = await db.Sessions.FindAsync(session.Id);
                    if (sessionToUpdate != null)
                    {
                        sessionToUpdate.Vyska = session.Vyska;
                        sessionToUpdate.Hmotnost = session.Hmotnost;
                        sessionToUpdate.Identifier = session.Identifier;
                        sessionToUpdate.Note = session.Note;
                        sessionToUpdate.Pas = session.Pas;
                        sessionToUpdate.Boky = session.Boky;
                        sessionToUpdate.AerobniKapacita = session.AerobniKapacita;
                        sessionToUpdate.PocetKliku = session.PocetKliku;
                        sessionToUpdate.CholLDL = session.CholLDL;
                        sessionToUpdate.KrevniTlak = session.KrevniTlak;
                        sessionToUpdate.SilaStiskuRuky = session.SilaStiskuRuky;
                        sessionToUpdate.HbA1c = session.HbA1c;
                        sessionToUpdate.KardiovaskularniRiziko = session.KardiovaskularniRiziko;

                        await db.SaveChangesAsync();
                    }
                }
            }
            catch (Exception ex)
            {
                await Errors.LogAsync(null, ex, false);
            }
        }

        /// <summary>
        /// Removes the row itself, unlike sessions, which DeleteAsnyc only marks with Smazano.
        /// </summary>
        static internal async Task DeleteBia(int id)
        {
            try
            {
                using (BTModelBase db = DB.GetModel())
                {
                    var fromDB = await db.BIAMeasurements.FindAsync(id);
                    db.BIAMeasurements.Remove(fromDB);
                    await db.SaveChangesAsync();
                }
            }
            catch (Exception ex)
            {
                await Errors.LogAsync(null, ex, false);
            }
        }

        /// <summary>
        /// Removes the recording row outright, the same way DeleteBia removes BIA rows.
        /// </summary>
        static internal async Task DeleteRecording(int id)
        {
            try
            {
                using (BTModelBase db = DB.GetModel())
                {
                    var fromDB = await db.HRPMeasurements.FindAsync(id);
                    db.HRPMeasurements.Remove(fromDB);
                    await db.SaveChangesAsync();
                }
            }
            catch (Exception ex)
            {
                await Errors.LogAsync(null, ex, false);
            }
        }

        /// <summary>
        /// Builds spectra from the cached sessions, with no database access. Deleted or data-less
        /// BIAs and the excluded Id are skipped. For example, BIAs 4 and 7 with excludeBiaId 7
        /// yield only the spectrum of 4. A measurement whose conversion throws is silently left
        /// out.
        /// </summary>
        static internal List<Spectrum> GetBiaHistorySpectra(int? excludeBiaId = null)
        {
            var result = new List<Spectrum>();
            foreach (var bia in (sessions ?? new List<Session>()).Where(s => s.BIAs != null).SelectMany(s => s.BIAs))
            {
                if (bia.Smazano || bia.Data == null)
                    continue;
                if (excludeBiaId != null && bia.Id == excludeBiaId.Value)
                    continue;
                try
                {
                    var spectrum = bia.GetData<BIAData>()?.ToSpectrum(bia.Time);
                    if (spectrum != null)
                        result.Add(spectrum);
                }
                catch { }
            }
            return result;
        }

        /// <summary>
        /// Reloads the session's BIA and DYN lists. BIAs are ordered by Priority ascending, then
        /// newest first. Any BIA with stored data but no results gets them calculated and saved
        /// right away. These entities are tracked by this context, so SetResults followed by
        /// SaveChangesAsync persists the results.
        /// </summary>
        static internal async Task LoadBIA(Session session)
        {
            try
            {
                using (BTModelBase db = DB.GetModel())
                {
                    session.BIAs = await (from x in db.BIAMeasurements orderby x.Priority, x.Time descending where x.SessionId == session.Id && x.Smazano == false select x).ToListAsync();
                    session.DYNs = await (from x in db.DYNMeasurements orderby x.Time descending where x.SessionId == session.Id && x.Smazano == false select x).ToListAsync();

                    try
                    {
                        foreach (var bia in session.BIAs)
                        {
                            if (bia.Results == null || bia.Results.Length == 0)
                            {
                                if (bia.Data != null)
                                {
                                    var results = bia.GetData<BIAData>().Calculate();
                                    results.Date = bia.Time;
                                    bia.SetResults(results);
                                    await db.SaveChangesAsync();
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // One failing BIA stops results for the ones after it, but both lists are
                        // already assigned.
                        await Errors.LogAsync(null, ex, true);
                    }
                }
            }
            catch (Exception ex)
            {
                await Errors.LogAsync(null, ex, false);
            }
        }

        /// <summary>
        /// Reloads the session's HRV/PPG recordings, excluding Priority of -100 or lower, and lets
        /// each one load or compute its results.
        /// </summary>
        static internal async Task LoadHRV_PPG(Session session)
        {
            try
            {
                using (BTModelBase db = DB.GetModel())
                {
                    session.HRPs = await (from x in db.HRPMeasurements orderby x.Priority, x.Time descending where x.SessionId == session.Id && x.Smazano == false && x.Priority > -100 select x).ToListAsync();
                    bool dataChanged = false;
                    foreach (var hrv in session.HRPs)
                    {
                        try
                        {
                            // The static selected Session and Client are passed, not the session
                            // parameter. Each error is caught here, so one bad recording does not
                            // stop the others, and its message is kept in AnalysisErrors.
                            if (await hrv.LoadResults(Session, Client, hrv))
                                dataChanged = true;
                        }
                        catch (Exception ex)
                        {
                            await Errors.LogAsync(null, ex, false);
                            AnalysisErrors[hrv.Id] = ex.Message;
                        }
                    }

                    // One save covers every recording whose LoadResults reported a change.
                    if (dataChanged)
                        await db.SaveChangesAsync();

                }
            }
            catch (Exception ex)
            {
                await Errors.LogAsync(null, ex, false);
            }
        }

        /// <summary>
        /// Needs a finished device measurement, a selected session and a client. Otherwise it logs
        /// and returns null. Calculate runs on the device measurement after it has been filled with
        /// the client's data, and both raw data and results are stored.
        /// </summary>
        static internal async Task<Session?> AddNewBiaAndUpdate(bool useKlipy, BTestFlags flags = BTestFlags.NONE)
        {
            if (BTDevice.measurement != null && session != null && client != null)
            {
                using (BTModelBase db = DB.GetModel())
                {
                    BIAMeasurement biam = new()
                    {
                        Note = TmpNote,
                        Flags = flags,
                        Priority = 100,
                        Session = await db.Sessions.FindAsync(session.Id),
                        SessionId = session.Id,
                        Smazano = false,
                        Time = DateTime.Now.RoundToMilliseconds(),
                        Type = BIAType.Segmental,
                        DeviceSN = Globals.GetSerialNumber(),
                        Software = Updater.Check.Version,
                        Firmware = BTDevice.device?.Version,
                    };

                    var bia = BTDevice.measurement;
                    // Throws when the client has no private data or no age. IsGoodForBia covers
                    // the fields read here.
                    bia.Age = (float)client!.PrivateData!.GetAge()!;
                    // GetValueOrDefault turns a missing height or weight into 0.
                    bia.HeightCm = session!.Vyska!.GetValueOrDefault();
                    bia.WeightKg = session!.Hmotnost!.GetValueOrDefault();
                    // A missing sex is treated as Zena.
                    bia.Sex = client?.PrivateData?.Pohlavi ?? Pohlavi.Zena;
                    bia.Klipy = useKlipy;

                    var results = bia.Calculate(biam.Note);

                    biam.SetData(bia);
                    biam.SetResults(results);

                    // Added to the in-memory session before the save, so the list holds it even if
                    // SaveChangesAsync throws.
                    if (session.BIAs == null)
                        session.BIAs = new HashSet<BIAMeasurement>();
                    session.BIAs.Add(biam);

                    db.BIAMeasurements.Add(biam);
                    await db.SaveChangesAsync();

                    return session;
                }
            }
            Errors.Log("AddNewBiaAndUpdate: BTDevice.measurement, session, or client is null.");
            return null;
        }

        /// <summary>
        /// Posledni HRV ulozene pres AddNewHrvAndUpdate.
        /// </summary>
        internal static HRPMeasurement? LastSavedHrv { get; private set; }

        /// <summary>
        /// Zaloha nahraneho HRV do slozky recovery. Vraci cestu k souboru, nebo null.
        /// </summary>
        static internal string? SaveRecoveryCopy(string analysisTag, HRVPlacement placement, List<BTRawData>? multidata, string reason, BTRawData? single = null)
        {
            try
            {
                var hrp = new HRPMeasurement { Time = DateTime.Now.RoundToMilliseconds() };
                if (multidata == null)
                {
                    if (single == null && (BTDevice.recordECG == null || BTDevice.recordPPG == null))
                        return null;
                    hrp.SetData(single ?? new BTRawData(BTDevice.recordECG!, BTDevice.recordPPG!, analysisTag) { Placement = placement });
                }
                else hrp.SetData(multidata);

                var dir = Path.Combine(BTModel.AppDataFolder(), "recovery");
                Directory.CreateDirectory(dir);
                // The name has only second resolution, so two copies made within one second
                // overwrite each other.
                var path = Path.Combine(dir, $"hrv_{hrp.Time:yyyyMMdd_HHmmss}.bin");
                File.WriteAllBytes(path, hrp.Data!);
                // The sidecar stores time as ticks, the multipart flag, session and client ids
                // (null when none is selected), version and the reason passed in.
                File.WriteAllText(Path.ChangeExtension(path, ".json"), JsonSerializer.Serialize(new { time = hrp.Time.Ticks, ispp = hrp.IsPP, analysis = analysisTag, multipart = multidata != null, session = session?.Id, client = client?.Id, version = Updater.Check.Version, reason }));
                return path;
            }
            catch (Exception ex)
            {
                Errors.Log("SaveRecoveryCopy", ex);
                return null;
            }
        }

        /// <summary>
        /// Saves an HRV recording to the selected session and returns that session. Unlike the
        /// other AddNew methods, every missing precondition throws InvalidOperationException, and
        /// nothing is logged here.
        /// </summary>
        static internal async Task<Session> AddNewHrvAndUpdate(string analysisTag, HRVPlacement placement, BTestFlags flags = BTestFlags.NONE, List<BTRawData>? multidata = null, BTRawData? single = null)
        {
            if (session == null)
                throw new InvalidOperationException("Není vybraná žádná návštěva (kontrola) klienta, ke které by se měření uložilo.");
            if (client == null)
                throw new InvalidOperationException("Není vybraný žádný klient, ke kterému by se měření uložilo.");
            if (multidata == null && single == null && (BTDevice.recordECG == null || BTDevice.recordPPG == null))
                throw new InvalidOperationException("Záznam signálu neexistuje (nahrávání nebylo spuštěno).");
            // True only for a list that is not null and has no items. A null multidata falls back
            // to the single or device data.
            if (multidata?.Count == 0)
                throw new InvalidOperationException("Nebyla dokončena žádná část testu, není co uložit.");

            using (BTModelBase db = DB.GetModel())
            {
                // Checks the database row as well, because the cached session may have been
                // deleted since RefreshAsync.
                var dbSession = await db.Sessions.FindAsync(session.Id);
                if (dbSession == null)
                    throw new InvalidOperationException($"Návštěva č. {session.Id} už v databázi neexistuje (byla mezitím smazána nebo se změnila databáze).");

                // Multipart data gets one integrity check over all parts. Single data is checked a
                // few lines below as part 0 of 1.
                var integrity = multidata != null ? RecordingIntegrity.Check(multidata) : null;
                var hrp = new HRPMeasurement
                {
                    Note = "",
                    Flags = flags,
                    Priority = 100,
                    Session = dbSession,
                    SessionId = session.Id,
                    Smazano = false,
                    Time = DateTime.Now.RoundToMilliseconds(),
                    Type = HRPType.HRV,
                    Analysis = analysisTag switch
                    {
                        "B5" => HRPDefaultAnalysis.HRV_SHORT,
                        "B10" => HRPDefaultAnalysis.HRV_LONG,
                        "ORT" => HRPDefaultAnalysis.HRV_L_S_L,
                        "EW" => HRPDefaultAnalysis.HRV_Ewing,
                        _ => HRPDefaultAnalysis.None,
                    },
                    DeviceSN = Globals.GetSerialNumber(),
                    Software = Updater.Check.Version,
                    Firmware = BTDevice.device?.Version,
                };
                if (multidata == null)
                {
                    var rawData = single ?? new BTRawData(BTDevice.recordECG!, BTDevice.recordPPG!, analysisTag) { Placement = placement };
                    // A collection expression that wraps the single report in a list, so
                    // LastSavedIntegrity has the same shape in both cases.
                    integrity = [RecordingIntegrity.Check(rawData, 0, 1)];
                    hrp.SetData(rawData);
                }
                else hrp.SetData(multidata);

                db.HRPMeasurements.Add(hrp);
                await db.SaveChangesAsync();
                // The recording is added to the in-memory session only after the save succeeds.
                // LastSavedHrv and LastSavedIntegrity are then set together.
                if (session.HRPs == null)
                    session.HRPs = new HashSet<HRPMeasurement>();
                session.HRPs.Add(hrp);
                LastSavedHrv = hrp;
                LastSavedIntegrity = integrity;
            }
            return Session;
        }

        /// <summary>
        /// Integrita segmentu posledniho ulozeneho HRV.
        /// </summary>
        internal static List<RecordingIntegrity.SegmentReport>? LastSavedIntegrity { get; private set; }

        /// <summary>
        /// Saves the device PPG buffer as a PPG recording. When the buffer, session or client is
        /// missing, it returns null without logging.
        /// </summary>
        static internal async Task<Session?> AddNewPpgAndUpdate()
        {
            if (BTDevice.recordPPG != null && session != null && client != null)
            {
                using (BTModelBase db = DB.GetModel())
                {
                    HRPMeasurement hrp = new()
                    {
                        Note = "",
                        Priority = 100,
                        Session = await db.Sessions.FindAsync(session.Id),
                        SessionId = session.Id,
                        Smazano = false,
                        Time = DateTime.Now.RoundToMilliseconds(),
                        Type = HRPType.PPG,
                        Analysis = HRPDefaultAnalysis.PPG,
                        DeviceSN = Globals.GetSerialNumber(),
                        Software = Updater.Check.Version,
                        Firmware = BTDevice.device?.Version,
                    };
                    hrp.SetData(new BTRawData(BTDevice.recordPPG!));

                    // As with BIA, the in-memory list gets the recording before the database save.
                    if (session.HRPs == null)
                        session.HRPs = new HashSet<HRPMeasurement>();
                    session.HRPs.Add(hrp);

                    db.HRPMeasurements.Add(hrp);
                    await db.SaveChangesAsync();
                }
                return Session;
            }
            return null;
        }

        /// <summary>
        /// Stores a dynamometer test with its raw data and results. The grip strength value is also
        /// copied into the session row.
        /// </summary>
        static internal async Task<Session?> AddNewDynAndUpdate(
            DYNType type,
            DynHand hand,
            int handlePositionMm,
            JalneLor.Device.DynProto.DynRawData rawData,
            DynTestResults results)
        {
            if (session != null && client != null)
            {
                using (BTModelBase db = DB.GetModel())
                {
                    var m = new DYNMeasurement
                    {
                        Note = TmpNote,
                        Priority = 100,
                        Session = await db.Sessions.FindAsync(session.Id),
                        SessionId = session.Id,
                        Smazano = false,
                        Time = DateTime.Now.RoundToMilliseconds(),
                        Type = type,
                        Hand = hand,
                        HandlePositionMm = handlePositionMm,
                        DeviceSN = Globals.GetSerialNumber(),
                        Software = Updater.Check.Version,
                        Firmware = rawData.Firmware,
                    };
                    m.SetData(rawData);
                    m.SetResults(results);

                    if (session.DYNs == null)
                        session.DYNs = new System.Collections.Generic.HashSet<DYNMeasurement>();
                    session.DYNs.Add(m);

                    db.DYNMeasurements.Add(m);

                    // Denormalizovana hodnota do Session.
                    var freshSession = await db.Sessions.FindAsync(session.Id);
                    if (freshSession != null)
                    {
                        // A Strength test uses the mean peak force, and every other type uses the
                        // MVC force. The value is converted to float for the session column.
                        freshSession.SilaStiskuRuky = (type == DYNType.Strength)
                            ? (float)results.MeanPeakForceKg
                            : (float)results.MvcForceKg;
                        session.SilaStiskuRuky = freshSession.SilaStiskuRuky;
                    }

                    await db.SaveChangesAsync();
                    return session;
                }
            }
            Errors.Log("AddNewDynAndUpdate: session or client is null.");
            return null;
        }

        /// <summary>
        /// Always returns true, because AddAsync catches and logs its own errors.
        /// </summary>
        static internal async Task<bool> New()
        {
            await AddAsync();
            return true;
        }

        /// <summary>
        /// Filters the cached sessions into the list box, ignoring case and surrounding spaces.
        /// Null or blank text shows all sessions. The keywords "bia" and "hrv" show sessions that
        /// have such measurements. Any other text matches identifier, note or the date string. For
        /// example, "12" matches any session whose date text contains 12, and that text depends on
        /// the current culture.
        /// </summary>
        static internal void SearchChanged(string searchText)
        {
            if (sessions == null || IsLocked)
                return;

            string text = searchText?.ToLower()?.Trim();
            if (string.IsNullOrEmpty(text))
                ShowAll();
            else
                switch (text)
                {
                    case "bia":
                        lbCheckups!.ItemsSource = new ObservableCollection<Session>(from x in sessions where x.Smazano == false && x.BIAs.Count > 0 orderby x.Date descending select x);
                        break;
                    case "hrv":
                        lbCheckups!.ItemsSource = new ObservableCollection<Session>(from x in sessions where x.Smazano == false && x.HRPs.Count > 0 orderby x.Date descending select x);
                        break;
                    default:
                        lbCheckups!.ItemsSource = new ObservableCollection<Session>(from x in sessions where x.Smazano == false &&
                                                                                     ((x.Identifier != null && x.Identifier.ToLower().Contains(text)) ||
                                                                                     (x.Note != null && x.Note.ToLower().Trim().Contains(text)) ||
                                                                                     (x.Date.ToString().Contains(text))) orderby x.Date descending select x);
                        break;
                }
        }

        /// <summary>
        /// Non-deleted cached sessions, newest first.
        /// </summary>
        private static void ShowAll() =>
            lbCheckups!.ItemsSource = new ObservableCollection<Session>(from x in sessions where x.Smazano == false orderby x.Date descending select x);

        /// <summary>
        /// Creates an empty session for the current client, with the height of the newest cached
        /// session that has one. Weight starts null. The list box is not refreshed here, so the
        /// caller has to call RefreshAsync to see the new session.
        /// </summary>
        internal static async Task AddAsync()
        {
            try
            {
                using (BTModelBase db = DB.GetModel())
                {
                    // Nove vytvarena session dava defaultne posledni pouzitou hodnotu vysky.
                    var vy = sessions?.OrderByDescending(x => x.Date).Where(x => x.Vyska != null).Select(x => x.Vyska).FirstOrDefault();
                    db.Sessions.Add(new Session
                    {
                        Client = await db.Clients.FindAsync(client.Id),
                        Vyska = vy,
                        Hmotnost = null,
                        Date = DateTime.Now.RoundToMilliseconds(),
                        Smazano = false,
                    });
                    await db.SaveChangesAsync();
                }
            }
            catch (Exception ex)
            {
                await Errors.LogAsync(null, ex, false);
            }
        }

        /// <summary>
        /// Deletes by setting Smazano, then reloads the list and selects the newest remaining
        /// session.
        /// </summary>
        internal static async Task DeleteAsnyc(int id)
        {
            try
            {
                using (BTModelBase db = DB.GetModel())
                {
                    var session = await db.Sessions.FindAsync(id);
                    session.Smazano = true;
                    await db.SaveChangesAsync();
                    await Sessions.RefreshAsync(lbCheckups!, client, true);
                }
            }
            catch (Exception ex)
            {
                await Errors.LogAsync(null, ex, false);
            }
        }

        /// <summary>
        /// Returns the identifier with sex, age, height and weight when all are known, or with sex
        /// and age only, or just the identifier. With no selected session, reading Session.Hmotnost
        /// throws, and the catch falls back to the identifier.
        /// </summary>
        static internal string? GetClientInfo()
        {
            try
            {
                return
                    (Client?.PrivateData?.Pohlavi != null && Client?.PrivateData?.Narozen != null && Session.Hmotnost != null && Session.Vyska != null)
                    ? $"{Client?.PrivateData?.Identifier} ({Client.GenderStr()}, {Client.GetAge():F0} let, {Session.Vyska:F0} cm, {Session.Hmotnost:F0} kg)"
                    : (Client?.PrivateData?.Pohlavi != null && Client?.PrivateData?.Narozen != null)
                    ? $"{Client?.PrivateData?.Identifier} ({Client.GenderStr()}, {Client.GetAge():F0} let)"
                    : Client?.PrivateData?.Identifier;
            }
            catch { return Client?.PrivateData?.Identifier; }
        }

        /// <summary>
        /// Anything other than Muz, including a missing client or sex, gives "F".
        /// </summary>
        static internal string GetClientGender()
        {
            return (Client?.PrivateData?.Pohlavi == Pohlavi.Muz) ? "M" : "F";
        }

        /// <summary>
        /// Returns 0 when there is no client, no private data or no age.
        /// </summary>
        static internal double GetClientAge()
        {
            return Client?.PrivateData?.GetAge() ?? 0;
        }
    }
}
