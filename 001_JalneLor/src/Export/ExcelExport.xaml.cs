/*
 * Builds a WPF window that loads measurement sessions from the database, shows them in a
 * filterable, selectable grid and writes the selected rows to an .xlsx file. LoadDataAsync picks
 * BIA or HRV loading from the radio buttons and fills allItems with one ExportItem per session,
 * taken from its latest measurement. ApplyFilters then copies the matching rows, sorted, into
 * filteredItems, which the DataGrid shows, and refreshes the statistics. The export button passes
 * the checked rows of filteredItems to ExcelExportService, choosing the BIA or HRV method from the
 * current radio button.
 */
using ClosedXML.Excel;
using JalneLor.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace JalneLor.Export
{
    public partial class ExcelExport : Window
    {
        /// <summary>
        /// Every row loaded for the current export type, before filtering; each load clears and
        /// refills it.
        /// </summary>
        private ObservableCollection<ExportItem> allItems = new ObservableCollection<ExportItem>();
        /// <summary>
        /// Rows bound to dgPreview; ApplyFilters refills it in place with Clear and Add, so the
        /// binding set in the constructor keeps seeing changes.
        /// </summary>
        private ObservableCollection<ExportItem> filteredItems = new ObservableCollection<ExportItem>();
        /// <summary>
        /// Guards LoadDataAsync against overlapping runs; reloadRequested records a load asked for
        /// while one was running.
        /// </summary>
        private bool isLoadingData = false;
        private bool reloadRequested = false;

        public ExcelExport()
        {
            InitializeComponent();
            // The grid is bound once here, so later code updates this collection instead of
            // replacing it.
            dgPreview.ItemsSource = filteredItems;

            // Nastavení výchozího stavu
            rbBIA.IsChecked = true;

            // Načíst data při startu
            this.Loaded += Window_Loaded;
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Zajistit, že UI je plně připraveno
            await Task.Delay(100);
            // ApplyFilters does nothing while IsLoaded is false, so the first load is started from
            // Loaded, not from the constructor.
            await LoadDataAsync();
        }

        private async void ExportType_Changed(object sender, RoutedEventArgs e)
        {
            await LoadDataAsync();
        }

        /// <summary>
        /// The flags need no lock because event handlers start on the UI thread and the awaits
        /// resume there through the dispatcher context.
        /// </summary>
        private async Task LoadDataAsync()
        {
            if (isLoadingData)
            {
                // Any number of requests made during a running load collapse into a single extra
                // load after it finishes.
                reloadRequested = true;
                return;
            }

            isLoadingData = true;
            Mouse.OverrideCursor = Cursors.Wait;

            try
            {
                // Zajistit, že allItems není null
                if (allItems == null)
                    allItems = new ObservableCollection<ExportItem>();

                if (filteredItems == null)
                    filteredItems = new ObservableCollection<ExportItem>();

                // Vyprázdnit kolekce bezpečně
                allItems.Clear();

                // Načítat podle vybraného typu
                if (rbBIA?.IsChecked == true)
                    await LoadBIAData();
                else if (rbHRV?.IsChecked == true)
                    await LoadHRVData();
                else
                    await LoadBIAData(); // Výchozí

                // Aktualizovat sloupec podle typu - přidat null checks
                if (colMeasurementType != null)
                {
                    // The header reads "Typ HRV" only when HRV is checked and BIA is not;
                    // otherwise it shows "Typ BIA", matching the fallback branch that loads BIA
                    // data.
                    colMeasurementType.Header = rbBIA?.IsChecked != true && rbHRV?.IsChecked == true ? "Typ HRV" : "Typ BIA";
                }

                // Aplikovat filtry
                ApplyFilters(null, null);
            }
            catch (Exception ex)
            {
                // A failed load leaves allItems cleared or partly filled and the grid unchanged,
                // because ApplyFilters is skipped.
                MessageBox.Show($"Chyba při načítání dat: {ex.Message}",
                    "Chyba", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                Mouse.OverrideCursor = null;
                isLoadingData = false;
            }

            // Checked after finally has reset isLoadingData; otherwise the recursive call would
            // only set the flag again and return.
            if (reloadRequested)
            {
                reloadRequested = false;
                await LoadDataAsync();
            }
        }

        private async Task LoadBIAData()
        {
            using (var db = DB.GetModel())
            {
                // Keeps only sessions that are not deleted, belong to a client who is not deleted
                // and have at least one BIA that is not deleted.
                var sessions = await db.Sessions
                    .AsNoTracking()
                    .Include(x => x.Client)
                    .Include(x => x.BIAs)
                    .Where(x => !x.Smazano && !x.Client.Smazano &&
                               x.BIAs.Any(b => !b.Smazano))
                    .ToListAsync();

                // Runs Load on the client and the session for every fetched session in parallel on
                // the thread pool, and waits for all of them before building rows.
                await Task.Run(() => Parallel.ForEach(sessions, s =>
                {
                    s.Client.Load();
                    s.Load();
                }));

                // Produces at most one row per session, built from that session's latest BIA by
                // Time; older measurements in the same session are not exported.
                foreach (var session in sessions)
                {
                    // Pro BIA bereme POSLEDNÍ měření (Time, ne Calculated)
                    var lastBIA = session.BIAs
                        .Where(b => !b.Smazano)
                        .OrderByDescending(b => b.Time)
                        .FirstOrDefault();

                    if (lastBIA != null)
                    {
                        // Missing private data becomes empty strings, so the filters and sorting
                        // see "" instead of null, while Age and Gender stay null.
                        var item = new ExportItem
                        {
                            SessionId = session.Id,
                            ClientId = session.Client.PrivateData?.Identifier ?? "",
                            ClientName = GetFullName(session.Client),
                            Group = session.Client.PrivateData?.Category ?? "",
                            Age = CalculateAge(session.Client.PrivateData?.Narozen),
                            Gender = session.Client.PrivateData?.Pohlavi,
                            GenderDisplay = GetGenderDisplay(session.Client.PrivateData?.Pohlavi),
                            Date = lastBIA.Time,
                            MeasurementType = GetBIATypeDisplay(lastBIA.Type),
                            MeasurementId = lastBIA.Id,
                            Height = session.Vyska,
                            Weight = session.Hmotnost,
                            Notes = session.Client.PrivateData?.Notes ?? "",
                            Session = session,
                            Client = session.Client
                        };

                        allItems.Add(item);
                    }
                }
            }
        }

        private async Task LoadHRVData()
        {
            using (var db = DB.GetModel())
            {
                // Same filtering as the BIA query, but only HRP records of type HRV count, so
                // sessions with only other HRP types are left out.
                var sessions = await db.Sessions
                    .AsNoTracking()
                    .Include(x => x.Client)
                    .Include(x => x.HRPs)
                    .Where(x => !x.Smazano && !x.Client.Smazano &&
                               x.HRPs.Any(h => !h.Smazano && h.Type == HRPType.HRV))
                    .ToListAsync();

                await Task.Run(() => Parallel.ForEach(sessions, s =>
                {
                    s.Client.Load();
                    s.Load();
                }));

                foreach (var session in sessions)
                {
                    // Pro HRV bereme POSLEDNÍ měření (Time, ne Calculated)
                    var lastHRV = session.HRPs
                        .Where(h => !h.Smazano && h.Type == HRPType.HRV)
                        .OrderByDescending(h => h.Time)
                        .FirstOrDefault();

                    if (lastHRV != null)
                    {
                        // Unlike BIA rows, HRV rows also carry the chosen measurement in
                        // HRVMeasurement.
                        var item = new ExportItem
                        {
                            SessionId = session.Id,
                            ClientId = session.Client.PrivateData?.Identifier ?? "",
                            ClientName = GetFullName(session.Client),
                            Group = session.Client.PrivateData?.Category ?? "",
                            Age = CalculateAge(session.Client.PrivateData?.Narozen),
                            Gender = session.Client.PrivateData?.Pohlavi,
                            GenderDisplay = GetGenderDisplay(session.Client.PrivateData?.Pohlavi),
                            Date = lastHRV.Time,
                            MeasurementType = GetHRVAnalysisDisplay(lastHRV.Analysis),
                            MeasurementId = lastHRV.Id,
                            Height = session.Vyska,
                            Weight = session.Hmotnost,
                            Notes = session.Client.PrivateData?.Notes ?? "",
                            Session = session,
                            Client = session.Client,
                            HRVMeasurement = lastHRV
                        };

                        allItems.Add(item);
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds filteredItems from allItems; the filters combine with AND, and an empty text
        /// box or an unset date adds no condition.
        /// </summary>
        private void ApplyFilters(object sender, RoutedEventArgs e)
        {
            if (allItems == null) return;

            // Pokud ještě nejsou UI prvky načtené, skončit
            if (!this.IsLoaded) return;

            // The Where clauses are only composed in the try block; they run when the sorted loop
            // below enumerates them.
            var filtered = allItems.AsEnumerable();

            try
            {
                // Filtr podle Škola ID (začíná)
                if (txtSchoolId != null && !string.IsNullOrWhiteSpace(txtSchoolId.Text))
                {
                    var schoolFilter = txtSchoolId.Text.ToUpper();
                    // Case-insensitive prefix match: a filter "ab" keeps ClientId "AB12" but not
                    // "XAB1"; rows with a null ClientId are dropped.
                    filtered = filtered.Where(x => x.ClientId?.ToUpper().StartsWith(schoolFilter) ?? false);
                }

                // Filtr podle pohlaví
                if (cmbGender != null && cmbGender.SelectedIndex > 0)
                {
                    // Index 0 means no gender filter, index 1 selects Muz, and any higher index
                    // selects Zena.
                    var selectedGender = cmbGender.SelectedIndex == 1 ? Pohlavi.Muz : Pohlavi.Zena;
                    filtered = filtered.Where(x => x.Gender == selectedGender);
                }

                // Filtr podle skupiny
                if (txtGroup != null && !string.IsNullOrWhiteSpace(txtGroup.Text))
                {
                    var groupFilter = txtGroup.Text.ToLower();
                    filtered = filtered.Where(x => x.Group?.ToLower().Contains(groupFilter) ?? false);
                }

                // Filtr podle poznámky
                if (txtNote != null && !string.IsNullOrWhiteSpace(txtNote.Text))
                {
                    var noteFilter = txtNote.Text.ToLower();
                    filtered = filtered.Where(x => x.Notes?.ToLower().Contains(noteFilter) ?? false);
                }

                // Filtr podle data od
                if (dpDateFrom != null && dpDateFrom.SelectedDate.HasValue)
                {
                    // The from date is inclusive, since a DatePicker date has no time part and
                    // measurements on that day are at or after midnight.
                    filtered = filtered.Where(x => x.Date >= dpDateFrom.SelectedDate.Value);
                }

                // Filtr podle data do
                if (dpDateTo != null && dpDateTo.SelectedDate.HasValue)
                {
                    // Moving to the next midnight and using < includes the whole to day: with to
                    // set to the 5th, a measurement at 23:59 on the 5th passes and one at 00:00 on
                    // the 6th does not.
                    var endDate = dpDateTo.SelectedDate.Value.AddDays(1);
                    filtered = filtered.Where(x => x.Date < endDate);
                }
            }
            catch (Exception)
            {
                // When building the filters fails, the grid and statistics keep their previous
                // contents.
                return;
            }

            filteredItems.Clear();

            // Seřadit podle ID a data
            foreach (var item in filtered.OrderBy(x => x.ClientId).ThenBy(x => x.Date))
            {
                filteredItems.Add(item);
            }

            // Statistics always describe the filtered rows, not allItems.
            UpdateStatistics();
        }

        private void UpdateStatistics()
        {
            if (txtRecordCount != null)
                txtRecordCount.Text = $"({filteredItems?.Count ?? 0} záznamů)";

            if (filteredItems != null && filteredItems.Count > 0)
            {
                // Rows with unknown gender count toward the total only, so males plus females can
                // be fewer than the total.
                var males = filteredItems.Count(x => x.Gender == Pohlavi.Muz);
                var females = filteredItems.Count(x => x.Gender == Pohlavi.Zena);
                var itemsWithAge = filteredItems.Where(x => x.Age.HasValue).ToList();
                // Averages only rows with a known age: ages 10, 12 and unknown give 11.0; if no
                // row has an age, 0.0 is shown.
                var avgAgeValue = itemsWithAge.Any() ? itemsWithAge.Average(x => x.Age.Value) : 0;

                if (txtStatistics != null)
                    txtStatistics.Text = $"Celkem: {filteredItems.Count} | " +
                                        $"Muži: {males} | " +
                                        $"Ženy: {females} | " +
                                        $"Průměrný věk: {avgAgeValue:F1} let";
            }
            else
            {
                if (txtStatistics != null)
                    txtStatistics.Text = "Žádná data k zobrazení";
            }
        }

        private void btnClearFilters_Click(object sender, RoutedEventArgs e)
        {
            txtSchoolId.Clear();
            cmbGender.SelectedIndex = 0;
            txtGroup.Clear();
            txtNote.Clear();
            dpDateFrom.SelectedDate = null;
            dpDateTo.SelectedDate = null;

            // ApplyFilters is called once after every control has been reset.
            ApplyFilters(null, null);
        }

        private void chkSelectAll_Changed(object sender, RoutedEventArgs e)
        {
            // Only rows that pass the current filters change; hidden rows keep their selection
            // state.
            var isChecked = chkSelectAll.IsChecked ?? false;
            foreach (var item in filteredItems)
            {
                item.IsSelected = isChecked;
            }
        }

        private async void btnExport_Click(object sender, RoutedEventArgs e)
        {
            // Only checked rows that are currently visible are exported; checked rows hidden by a
            // filter are left out.
            var selectedItems = filteredItems.Where(x => x.IsSelected).ToList();

            if (selectedItems.Count == 0)
            {
                MessageBox.Show("Prosím vyberte alespoň jeden záznam pro export.", "Upozornění",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The suggested name is the export type, "_Export_" and today's date in yyyy-MM-dd
            // form.
            var dlg = new SaveFileDialog
            {
                DefaultExt = ".xlsx",
                Filter = "Excel Files (*.xlsx)|*.xlsx",
                FileName = $"{(rbBIA.IsChecked == true ? "BIA" : "HRV")}_Export_{DateTime.Now:yyyy-MM-dd}"
            };

            if (dlg.ShowDialog() == true)
            {
                try
                {
                    Mouse.OverrideCursor = Cursors.Wait;

                    // The export method follows the radio button at the moment of the click.
                    if (rbBIA.IsChecked == true)
                        await ExportBIAToExcel(selectedItems, dlg.FileName);
                    else
                        await ExportHRVToExcel(selectedItems, dlg.FileName);

                    // Shown only when the export finishes without throwing; any exception is
                    // reported by the catch block instead.
                    MessageBox.Show($"Export dokončen!\nSoubor: {dlg.FileName}", "Export dokončen",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Chyba při exportu: {ex.Message}", "Chyba",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally
                {
                    Mouse.OverrideCursor = null;
                }
            }
        }

        private async Task ExportBIAToExcel(List<ExportItem> items, string filePath)
        {
            // A new service instance is created for each export.
            var exportService = new ExcelExportService();
            await exportService.ExportBIADataToExcel(items, filePath);
        }

        private async Task ExportHRVToExcel(List<ExportItem> items, string filePath)
        {
            var exportService = new ExcelExportService();
            await exportService.ExportHRVDataToExcel(items, filePath);
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // DialogResult is set before Close, so a caller that opened the window with ShowDialog
            // receives false.
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Joins the non-blank first and last names with a space; with both blank it falls back to
        /// Identifier, and then to "".
        /// </summary>
        private string GetFullName(Client client)
        {
            var priv = client.PrivateData;
            if (priv == null) return "";

            var nameParts = new List<string>();
            if (!string.IsNullOrWhiteSpace(priv.Jmeno)) nameParts.Add(priv.Jmeno);
            if (!string.IsNullOrWhiteSpace(priv.Prijmeni)) nameParts.Add(priv.Prijmeni);

            return nameParts.Count > 0 ? string.Join(" ", nameParts) : (priv.Identifier ?? "");
        }

        private int? CalculateAge(DateTime? birthDate)
        {
            // An unknown birth date gives a null age, which UpdateStatistics leaves out of the
            // average.
            if (!birthDate.HasValue) return null;

            var today = DateTime.Today;
            var age = today.Year - birthDate.Value.Year;
            // Subtracts one when this year's birthday is still ahead: a year difference of 14 with
            // the birthday not yet reached gives 13.
            if (birthDate.Value.Date > today.AddYears(-age)) age--;

            return age;
        }

        private string GetGenderDisplay(Pohlavi? gender)
        {
            // A null or unlisted gender is shown as "Neznámé".
            return gender switch
            {
                Pohlavi.Zena => "Žena",
                Pohlavi.Muz => "Muž",
                _ => "Neznámé"
            };
        }

        private string GetBIATypeDisplay(BIAType type)
        {
            // Values not listed here fall back to the enum member's name.
            return type switch
            {
                BIAType.Segmental => "Segmentální",
                BIAType.SegmentalHorizontal => "Segmentální horizontální",
                BIAType.SegmentalVertical => "Segmentální vertikální",
                BIAType.RawOnly => "Pouze surová data",
                _ => type.ToString()
            };
        }

        private string GetHRVAnalysisDisplay(HRPDefaultAnalysis analysis)
        {
            // Unlisted analysis values fall back to the enum member's name.
            return analysis switch
            {
                HRPDefaultAnalysis.HRV_SHORT => "Krátké",
                HRPDefaultAnalysis.HRV_L_S_L => "Spektrální",
                HRPDefaultAnalysis.HRV_Ewing => "Ewing",
                _ => analysis.ToString()
            };
        }
    }
}
