/*
 * Exports heart-rate variability results of stored sessions to a semicolon-separated CSV file.
 * After a path is chosen, sessions that are not deleted and belong to clients that are not deleted
 * are loaded with their HRP measurements. The visit-identifier filter runs in the database, and
 * the group and notes filters run in memory. For each session, the newest HRV measurement of the
 * chosen analysis mode has its results loaded and written as rows. A failure for one session
 * writes its message into the file and does not stop the export.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using JalneLor.Analysis;
using System;
using System.IO;
using System.Linq;
using System.Printing;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace JalneLor.Export
{
    /// <summary>
    /// Interaction logic for ExportHrv.xaml
    /// </summary>
    public partial class ExportHrv : Window
    {
        public ExportHrv()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Because this is an async void handler, every exception is caught inside it so none can
        /// escape to the dispatcher.
        /// </summary>
        private async void btnExport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var file = "";
                var dlg = new SaveFileDialog();
                dlg.DefaultExt = ".csv";
                dlg.Filter = "CSV Files (*.csv)|*.csv";
                // Cancelling returns inside the try, so the finally still clears the cursor
                // override.
                if (dlg.ShowDialog() == true)
                {
                    file = dlg.FileName;
                }
                else
                    return;

                Mouse.OverrideCursor = Cursors.Wait;

                // The context stays open until the method ends, covering every later LoadResults
                // call.
                using var db = DB.GetModel();
                var query = db.Sessions.AsNoTracking().Include(x => x.Client).Include(x => x.HRPs).Where(x => !x.Client.Smazano && !x.Smazano);
                if (txtNavsteva.Text != "")
                    query = query.Where(x => x.Identifier.Contains(txtNavsteva.Text));
                var sessions = await query.ToListAsync();

                // Category and Notes sit under PrivateData, so these filters run after loading. A
                // null value excludes the session through the == true comparison.
                if (txtSkupina.Text != "")
                    sessions = sessions.Where(x => x.Client.PrivateData.Category?.Contains(txtSkupina.Text) == true).ToList();
                if (txtPoznamka.Text != "")
                    sessions = sessions.Where(x => x.Client.PrivateData.Notes?.Contains(txtPoznamka.Text) == true).ToList();
                
                var headers = "id;klient;skupina;datum;identifikace;";
                var csv = new StringBuilder();
                csv.Append(headers);

                // The spectral checkbox takes precedence over Ewing, and neither gives the short
                // analysis. The header appended for each mode must match the columns written for
                // that mode below.
                HRPDefaultAnalysis hrvMode = HRPDefaultAnalysis.HRV_SHORT;
                if (cbSpektral.IsChecked == true)
                {
                    hrvMode = HRPDefaultAnalysis.HRV_L_S_L;
                    csv.Append("faze;vlf;lf;hf;tf;sdnn;rr...");
                }
                else if (cbEwing.IsChecked == true)
                {
                    hrvMode = HRPDefaultAnalysis.HRV_Ewing;
                    csv.Append("faze;tf;sdnn;rr...");
                }
                else
                    csv.Append("vlf;lf;hf;tf;sdnn;rr...");
                csv.AppendLine();
                foreach (var session in sessions)
                {
                    try
                    {
                        // Sessions without a non-deleted HRV measurement of the selected mode
                        // produce no row.
                        var hrp = session.HRPs.OrderByDescending(x => x.Time).Where(x => !x.Smazano && x.Type == HRPType.HRV && x.Analysis == hrvMode).FirstOrDefault();
                        if (hrp == null)
                            continue;
                        await hrp.LoadResults(session, session.Client, hrp);
                        var results = hrp?.GetResults<HRVResults>();

                        if (hrvMode == HRPDefaultAnalysis.HRV_L_S_L)
                        {
                            // The phase counter is appended to each segment label, so a label X
                            // gives X1, X2 and so on across segments.
                            int phase = 1;
                            foreach (var val in results.Segments)
                            {
                                csv.Append($"{session.Id};{session.Client.PrivateData.Identifier};{session.Client.PrivateData.Category};{session.Date:dd.MM.yyyy HH:mm};{session.Identifier};");
                                csv.Append($"{val.Label}{phase++};{val.VLF};{val.LF};{val.HF};{val.HR};{val.SDNN};");
                                // RR interval lengths follow as a variable number of trailing
                                // columns, which the header marks with "rr...".
                                csv.Append(string.Join(";", val.HeartBeats.Select(x => x.Length)));
                                csv.AppendLine();
                            }
                        }
                        else if (hrvMode == HRPDefaultAnalysis.HRV_Ewing)
                        {
                            foreach (var val in results.Segments)
                            {
                                csv.Append($"{session.Id};{session.Client.PrivateData.Identifier};{session.Client.PrivateData.Category};{session.Date:dd.MM.yyyy HH:mm};{session.Identifier};");
                                csv.Append($"{val.Label};{val.HR};{val.SDNN};");
                                csv.Append(string.Join(";", val.HeartBeats.Select(x => x.Length)));
                                csv.AppendLine();
                            }
                        }
                        else
                        {
                            // First throws on an empty segment list, and the per-session catch
                            // below turns that into an error line.
                            var val = results.Segments.First();
                            csv.Append($"{session.Id};{session.Client.PrivateData.Identifier};{session.Client.PrivateData.Category};{session.Date:dd.MM.yyyy HH:mm};{session.Identifier};");
                            csv.Append($"{val.VLF};{val.LF};{val.HF};{val.HR};{val.SDNN};");
                            csv.Append(string.Join(";", val.HeartBeats.Select(x => x.Length)));
                            csv.AppendLine();
                        }
                    }
                    catch (Exception ex)
                    {
                        // The message becomes its own CSV line, and a dialog appears for every
                        // failing session.
                        csv.AppendLine(ex.Message);
                        MessageBox.Show(ex.ToString());
                    }
                }
                // The file is written only once, after every session has been processed, replacing
                // any existing content.
                await File.WriteAllTextAsync(file, csv.ToString());

                MessageBox.Show("Export dokončen");
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }
            finally { Mouse.OverrideCursor = null; }
        }
    }
}
