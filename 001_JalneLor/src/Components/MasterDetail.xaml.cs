/*
 * A user control that shows and edits one measurement session, with its body values, its BIA, HRV
 * and DYN panels, and the buttons that act on them. Refresh swaps in a session. It first flushes
 * pending edits, then fills the text boxes while SaveLock is set and picks which records each
 * panel shows. Each TextChanged handler writes a parsed value into the shared session and restarts
 * a 300 ms DispatcherTimer, whose tick persists the session through Model.Sessions.UpdateAsync.
 * Acquisition dialogs and panels get Refresh as a callback, so the view reloads after a new
 * measurement. The print buttons build PDF reports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Printing;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using JalneLor.Components.BIA;
using JalneLor.Components.DYN;
using JalneLor.Components.HRV;
using JalneLor.Device;
using JalneLor.Helpers;
using JalneLor.License;
using JalneLor.Model;
using JalneLor.ReportsV2;
using JalneLor.ReportsV2.Combined;
using JalneLor.ReportsV2.Trendy;

namespace JalneLor.Components
{
    public partial class MasterDetail : UserControl
    {
        /// <summary>
        /// The session being shown; null means nothing is selected and Refresh disables the whole
        /// control. It is assigned only in the constructor and in Refresh.
        /// </summary>
        Session session { get; set; }
        /// <summary>
        /// Starts true so text set during initial loading is not written back. Refresh sets it true
        /// while it fills the boxes and clears it in its finally block. Every edit handler and the
        /// cursor handlers check it.
        /// </summary>
        private volatile bool SaveLock = true;
        /// <summary>
        /// Save timer for edits: each handler calls Start, and on a running WPF DispatcherTimer
        /// that restarts the interval. A burst of keystrokes therefore ends in one save about 300
        /// ms after the last one.
        /// </summary>
        System.Windows.Threading.DispatcherTimer saveTimer = new System.Windows.Threading.DispatcherTimer();
        /// <summary>
        /// True while a timer-driven UpdateAsync is awaited, so a tick that fires meanwhile does
        /// not start a second overlapping save.
        /// </summary>
        private bool saving;
        public MasterDetail()
        {
            InitializeComponent();
            // Both HRV panels call back into this control's Refresh, so a change made inside a
            // panel reloads the whole session view.
            panelKardio.Refresh = this.Refresh;
            panelKardio2.Refresh = this.Refresh;
            saveTimer.Interval = TimeSpan.FromMilliseconds(300);
            saveTimer.Tick += SaveTimer_Tick;
            // With no session the control shows empty until Refresh is first called.
            session = null;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Depth-first, pre-order walk of the visual tree: a matching child is yielded before its
        /// own descendants, and recursion continues under matches too. A null root yields an empty
        /// sequence.
        /// </summary>
        public static IEnumerable<T> FindVisualChildren<T>(DependencyObject depObj) where T : DependencyObject
        {
            if (depObj != null)
            {
                for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(depObj); i++)
                {
                    DependencyObject child = System.Windows.Media.VisualTreeHelper.GetChild(depObj, i);
                    // The type test already excludes null, so the null check does not change the
                    // result.
                    if (child != null && child is T) yield return (T)child;
                    foreach (T childOfChild in FindVisualChildren<T>(child)) yield return childOfChild;
                }
            }

        }

        /// <summary>
        /// Because the enumeration is lazy, returning inside the loop stops the walk at the first
        /// match in pre-order; no match gives null.
        /// </summary>
        public static childItem FindVisualChild<childItem>(DependencyObject obj) where childItem : DependencyObject
        {
            foreach (childItem child in FindVisualChildren<childItem>(obj))
            {
                return child;
            }
            return null;
        }

        /// <summary>
        /// Runs on the UI thread. The timer is stopped so each burst of edits saves once; if a save
        /// is still in flight, the timer is restarted and the save is retried one interval later.
        /// </summary>
        private async void SaveTimer_Tick(object sender, EventArgs e)
        {
            saveTimer.Stop();
            if (saving)
            {
                saveTimer.Start();
                return;
            }
            // Set before the await so a tick raised while UpdateAsync is pending sees the flag. No
            // lock is needed because ticks arrive on the dispatcher thread.
            saving = true;
            try
            {
                if (session != null)
                    await Model.Sessions.UpdateAsync(session);
            }
            catch (Exception ex)
            {
                // This is an async void handler, so the exception is logged here rather than
                // rethrown, where it would reach the dispatcher.
                Errors.Log(null, ex);
            }
            finally
            {
                // Cleared in finally so a failed save does not block later saves.
                saving = false;
            }


        }

        /// <summary>
        /// The hand cursor is shown only when editing is unlocked. This keeps it from replacing the
        /// Wait cursor that Refresh sets while loading.
        /// </summary>
        private void GroupBox_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (!SaveLock)
            {
                System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Hand;
            }
        }

        /// <summary>
        /// Clears the override only when unlocked, for the same reason as on mouse enter.
        /// </summary>
        private void GroupBox_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (!SaveLock)
            {
                System.Windows.Input.Mouse.OverrideCursor = null;
            }
        }
        /// <summary>
        /// Loads session s into the control, or blanks and disables it when s is null. Panels and
        /// acquisition dialogs call it after they change data.
        /// </summary>
        internal async Task Refresh(Session s)
        {
            // An enabled timer means edits to the previous session have not been saved yet. They
            // are written now, before session is replaced below.
            if (saveTimer.IsEnabled)
            {
                saveTimer.Stop();
                try
                {
                    if (session != null)
                        await Model.Sessions.UpdateAsync(session);
                }
                catch (Exception ex)
                {
                    Errors.Log(null, ex);
                }
            }
            try
            {
                // TmpNote is reset for the new session; only category edits set it again.
                Model.Sessions.TmpNote = null;
                System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
                // Must be set before any txt*.Text assignment below. Otherwise each assignment
                // would fire a TextChanged handler that writes into the session and schedules a
                // save.
                SaveLock = true;
                session = s;
                // Keeps the shared Sessions.Session in step with this control; btnNewPpg_Click
                // checks that value instead of the field.
                Model.Sessions.Session = s;
                DataContext = session;
                // Clearing first means the fields of a previous session never show, even if
                // loading below throws.
                ClearData();

                // Only the exact stored string "true" enables the two-panel HRV layout; a missing
                // key or any other value gives the layout with groupOther.
                bool hrv2 = DBSettings.GetKey("HRV2") == "true";
                if (hrv2)
                {
                    groupOther.Visibility = Visibility.Collapsed;
                    grpKardio2.Visibility = Visibility.Visible;
                }
                else
                {
                    groupOther.Visibility = Visibility.Visible;
                    grpKardio2.Visibility = Visibility.Collapsed;
                }
                // The return inside try still runs the finally block, so SaveLock is released and
                // the cursor is reset even for a null session.
                if (session == null)
                {

                    IsEnabled = false;
                    txtVyska.Text = "";
                    txtHmotnost.Text = "";
                    txtBMI.Text = "";
                    txtCategory.Text = "";
                    txtNote.Text = "";
                    txtWaist.Text = "";
                    txtHip.Text = "";
                    txtWaistHip.Text = "";
                    txtAerobicCapacity.Text = "";
                    txtPushUps.Text = "";
                    txtCholLDL.Text = "";
                    txtBloodPressure.Text = "";
                    txtGripStrength.Text = "";
                    txtHba1c.Text = "";
                    txtCardioVascularRisk.Text = "";
                    panelBIA.SetData(null);
                    return;
                }
                else
                {
                    IsEnabled = true;
                }
                txtVyska.Text = session?.Vyska?.ToString();
                txtHmotnost.Text = session?.Hmotnost?.ToString();
                // BMI is derived from the session after both height and weight fields are filled.
                UpdateBMI();
                txtCategory.Text = session?.Identifier;
                txtNote.Text = session?.Note;
                txtWaist.Text = session?.Pas?.ToString();
                txtHip.Text = session?.Boky?.ToString();
                // Likewise, WHR is recomputed from the session once both waist and hip are set.
                UpdateWHR();
                txtAerobicCapacity.Text = session?.AerobniKapacita?.ToString();
                txtPushUps.Text = session?.PocetKliku?.ToString();
                txtCholLDL.Text = session?.CholLDL?.ToString();
                txtBloodPressure.Text = session?.KrevniTlak?.ToString();
                txtGripStrength.Text = session?.SilaStiskuRuky?.ToString();
                txtHba1c.Text = session?.HbA1c?.ToString();
                txtCardioVascularRisk.Text = session?.KardiovaskularniRiziko?.ToString();
                // BIAs must be loaded before the first one is handed to the panel.
                await Model.Sessions.LoadBIA(session);
                panelBIA.SetData(session.BIAs.FirstOrDefault());
                // Fills session.HRPs, which the panel selection below reads.
                await Model.Sessions.LoadHRV_PPG(session);


                // When HRV2 is on and any record carries PANEL3, the records are split by that
                // flag: records without it go to the first panel, records with it to the second.
                if (session.HRPs.Any(x => x.Flags.HasFlag(BTestFlags.PANEL3)) && hrv2)
                {
                    panelKardio.SetData(session.HRPs.FirstOrDefault(x => x.Type == HRPType.HRV && !x.Flags.HasFlag(BTestFlags.PANEL3)));
                    panelKardio2.SetData(session.HRPs.FirstOrDefault(x => x.Type == HRPType.HRV && x.Flags.HasFlag(BTestFlags.PANEL3)));

                }
                else
                {
                    if (hrv2)
                    {
                        // The count groups only records not marked Smazano by their Analysis.
                        // Example: one HRV_SHORT and one HRV_Ewing record give two groups, so the
                        // first panel shows SHORT and the second shows Ewing.
                        if (session.HRPs.Where(x => !x.Smazano).GroupBy(x => x.Analysis).Count() > 1)
                        {
                            var firstMethod = session.HRPs.FirstOrDefault(x => x.Type == HRPType.HRV && (x.Analysis == HRPDefaultAnalysis.HRV_SHORT || x.Analysis == HRPDefaultAnalysis.HRV_LONG));
                            var secondMethod = session.HRPs.FirstOrDefault(x => x.Type == HRPType.HRV && x.Analysis == HRPDefaultAnalysis.HRV_Ewing);
                            if (firstMethod != null && secondMethod != null)
                            {
                                panelKardio.SetData(firstMethod);
                                panelKardio2.SetData(secondMethod);
                            }
                            else
                            {
                                // If no Ewing record pairs with a SHORT/LONG one, an HRV_L_S_L
                                // record is tried as the second panel's partner.
                                var firstMethod2 = session.HRPs.FirstOrDefault(x => x.Type == HRPType.HRV && (x.Analysis == HRPDefaultAnalysis.HRV_SHORT || x.Analysis == HRPDefaultAnalysis.HRV_LONG));
                                var secondMethod2 = session.HRPs.FirstOrDefault(x => x.Type == HRPType.HRV && x.Analysis == HRPDefaultAnalysis.HRV_L_S_L);
                                if (firstMethod2 != null && secondMethod2 != null)
                                {
                                    panelKardio.SetData(firstMethod2);
                                    panelKardio2.SetData(secondMethod2);
                                }
                                else
                                {
                                    // No valid pair: the first HRV record goes to the first panel
                                    // and the second panel is emptied.
                                    panelKardio.SetData(session.HRPs.FirstOrDefault(x => x.Type == HRPType.HRV));
                                    panelKardio2.SetData(null);
                                }
                            }
                        }
                        else
                        {
                            // Zero or one analysis group: only the first panel is filled.
                            panelKardio.SetData(session.HRPs.FirstOrDefault(x => x.Type == HRPType.HRV));
                            panelKardio2.SetData(null);
                        }
                    }
                    else
                    {
                        // The single-panel layout always leaves the second HRV panel empty.
                        panelKardio.SetData(session.HRPs.FirstOrDefault(x => x.Type == HRPType.HRV));
                        panelKardio2.SetData(null);
                    }

                }
                // Shows the DYN record with the latest Time. A null DYNs collection passes null to
                // the panel.
                panelDyn.SetData(session.DYNs?.OrderByDescending(d => d.Time).FirstOrDefault());

            }
            catch (Exception ex)
            {
                Errors.Log("Load data", ex, true);
            }
            finally
            {
                // Runs on success, on error and on the null-session return, so editing is always
                // unlocked after a load.
                SaveLock = false;
                System.Windows.Input.Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Empties every text box and resets panelBIA, panelKardio and panelDyn. panelKardio2 gets
        /// its content from the branches in Refresh that follow.
        /// </summary>
        private void ClearData()
        {
            txtVyska.Text = "";
            txtHmotnost.Text = "";
            txtBMI.Text = "";
            txtCategory.Text = "";
            txtNote.Text = "";
            txtWaist.Text = "";
            txtHip.Text = "";
            txtWaistHip.Text = "";
            txtAerobicCapacity.Text = "";
            txtPushUps.Text = "";
            txtCholLDL.Text = "";
            txtBloodPressure.Text = "";
            txtGripStrength.Text = "";
            txtHba1c.Text = "";
            txtCardioVascularRisk.Text = "";
            panelBIA.Clear();
            panelKardio.Clear();
            panelDyn.SetData(null);
        }

        /// <summary>
        /// Deletes all records of the current session by Id after a Yes/No confirmation that shows
        /// the session date. This handler does not reload the control itself.
        /// </summary>
        private async void btnDelete_Click(object sender, RoutedEventArgs e)
        {
            if (session != null)
            {
                var result = MessageBox.Show($"Smazat všechny záznamy z {session.Date}?", "Smazat", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (result == MessageBoxResult.Yes)
                {
                    await Model.Sessions.DeleteAsnyc(session.Id);
                }
            }
        }


        /// <summary>
        /// Shared pattern for the numeric fields. The value is written only when editing is
        /// unlocked and the text parses; text that does not parse leaves the old value in the
        /// session and schedules no save. Example: typing "1", "18", "180" writes each value, and
        /// the restarted timer saves once after the last.
        /// </summary>
        private void txtVyska_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (SaveLock == false && Validators.IsDecimal(txtVyska, out float res))
            {
                if (session != null)
                {
                    session.Vyska = res;
                    saveTimer.Start();
                    UpdateBMI();
                }
            }
        }

        /// <summary>
        /// Text comes from the session's own GetBMI; with no session the box receives null.
        /// </summary>
        private void UpdateBMI()
        {
            txtBMI.Text = session?.GetBMI();
        }
        /// <summary>
        /// Waist-to-hip text comes from the session's GetWHR, recomputed after either measurement
        /// changes.
        /// </summary>
        private void UpdateWHR()
        {
            txtWaistHip.Text = session?.GetWHR();
        }

        private void txtHmotnost_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (SaveLock == false && Validators.IsDecimal(txtHmotnost, out float res))
            {
                if (session != null)
                {
                    session.Hmotnost = res;
                    saveTimer.Start();
                    UpdateBMI();
                }
            }
        }


        /// <summary>
        /// Category is free text with no validation. It is also mirrored into Sessions.TmpNote,
        /// which Refresh clears.
        /// </summary>
        private void txtCategory_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (SaveLock == false && session != null)
            {
                session.Identifier = txtCategory.Text;
                saveTimer.Start();
                Model.Sessions.TmpNote = txtCategory.Text;
            }
        }

        /// <summary>
        /// Waist changes also update the WHR box, like the hip handler below.
        /// </summary>
        private void txtWaist_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (SaveLock == false && Validators.IsDecimal(txtWaist, out float res))
            {
                if (session != null)
                {
                    session.Pas = res;
                    saveTimer.Start();
                    UpdateWHR();
                }
            }
        }

        private void txtHip_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (SaveLock == false && Validators.IsDecimal(txtHip, out float res))
            {
                if (session != null)
                {
                    session.Boky = res;
                    saveTimer.Start();
                    UpdateWHR();
                }
            }
        }

        private void txtAerobicCapacity_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (SaveLock == false && Validators.IsDecimal(txtAerobicCapacity, out float res))
            {
                if (session != null)
                {
                    session.AerobniKapacita = res;
                    saveTimer.Start();
                }
            }
        }

        /// <summary>
        /// Uses the integer validator, so a value such as "12.5" is not written.
        /// </summary>
        private void txtPushUps_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (SaveLock == false && Validators.IsInteger(txtPushUps, out int res))
            {
                if (session != null)
                {
                    session.PocetKliku = res;
                    saveTimer.Start();
                }
            }
        }

        private void txtCholLDL_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (SaveLock == false && Validators.IsDecimal(txtCholLDL, out float res))
            {
                if (session != null)
                {
                    session.CholLDL = res;
                    saveTimer.Start();
                }
            }
        }

        /// <summary>
        /// Blood pressure is stored as the raw text once IsBloodPressureValid accepts it, not as a
        /// number.
        /// </summary>
        private void txtBloodPressure_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (SaveLock == false && Validators.IsBloodPressureValid(txtBloodPressure))
            {
                if (session != null)
                {
                    session.KrevniTlak = txtBloodPressure.Text;
                    saveTimer.Start();
                }
            }
        }

        private void txtGripStrength_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (SaveLock == false && Validators.IsDecimal(txtGripStrength, out float res))
            {
                if (session != null)
                {
                    session.SilaStiskuRuky = res;
                    saveTimer.Start();
                }
            }
        }

        private void txtHba1c_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (SaveLock == false && Validators.IsDecimal(txtHba1c, out float res))
            {
                if (session != null)
                {
                    session.HbA1c = res;
                    saveTimer.Start();
                }
            }
        }

        private void txtCardioVascularRisk_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (SaveLock == false && Validators.IsDecimal(txtCardioVascularRisk, out float res))
            {
                if (session != null)
                {
                    session.KardiovaskularniRiziko = res;
                    saveTimer.Start();
                }
            }
        }

        /// <summary>
        /// The note is free text written on every change without validation.
        /// </summary>
        private void txtNote_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!SaveLock && session != null)
            {
                session.Note = txtNote.Text;
                saveTimer.Start();
            }
        }

        /// <summary>
        /// Checks run in order: connected device and valid license, then the BIA module, then
        /// whether the session has the data BIA requires. Each failure shows its own message box.
        /// </summary>
        private void btnNewBia_Click(object sender, RoutedEventArgs e)
        {
            if (BTDevice.IsReady && Globals.IsValid)
            {
                if (Globals.CanBIA())
                {
                    if (Sessions.IsGoodForBia)
                    {
                        // The dialog gets Refresh so the view reloads with the new measurement.
                        Dialogs.Show(new BiaAcquisition(Refresh));
                    }
                    else
                    {
                        MessageBox.Show("Pro BIA měření je nutné vyplnit výšku, hmotnost, věk a pohlaví", "Chyba měření", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                else
                {
                    MessageBox.Show("Váš přístroj nemá aktivní modul bioimpedance.", "Varování", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            else
            {
                MessageBox.Show("Zařízení není připojené", "Chyba spojení", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// A connected BLE ECG device used by a researcher skips both the BTDevice and the module
        /// checks. Records made here carry no flag and so land in the first HRV panel.
        /// </summary>
        private void btnNewHRV_Click(object sender, RoutedEventArgs e)
        {
            if (BTDevice.bleEcgDevice?.IsConnected == true && Globals.IsResearcher())
            {
                Dialogs.Show(new HrvAcquisitionBasic(Refresh, BTestFlags.NONE));
            }
            else if (BTDevice.IsReady && Globals.IsValid)
            {
                if (Globals.CanHRV())
                {
                    Dialogs.Show(new HrvAcquisitionBasic(Refresh, BTestFlags.NONE));
                }
                else
                {
                    MessageBox.Show("Váš přístroj nemá aktivní modul HRV", "Varování", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            else
            {
                MessageBox.Show("Zařízení není připojené", "Chyba spojení", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Same checks as btnNewHRV_Click, but records are tagged PANEL3. With HRV2 on, Refresh
        /// places them in the second panel.
        /// </summary>
        private void btnNewHRV_Click2(object sender, RoutedEventArgs e)
        {
            if (BTDevice.bleEcgDevice?.IsConnected == true && Globals.IsResearcher())
            {
                Dialogs.Show(new HrvAcquisitionBasic(Refresh, BTestFlags.PANEL3));
            }
            else if (BTDevice.IsReady && Globals.IsValid)
            {
                if (Globals.CanHRV())
                {
                    Dialogs.Show(new HrvAcquisitionBasic(Refresh, BTestFlags.PANEL3));
                }
                else
                {
                    MessageBox.Show("Váš přístroj nemá aktivní modul HRV", "Varování", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            else
            {
                MessageBox.Show("Zařízení není připojené", "Chyba spojení", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Only researchers can start a DYN acquisition; for anyone else the click does nothing and
        /// shows no message.
        /// </summary>
        private void btnNewPpg_Click(object sender, RoutedEventArgs e)
        {
            if (Globals.IsResearcher())
            {
                if (BTDevice.IsReady && Globals.IsValid)
                {
                    // Reads the shared Sessions.Session, which Refresh keeps equal to this
                    // control's session.
                    if (Sessions.Session != null)
                    {
                        Dialogs.Show(new DynAcquisition(Refresh));
                    }
                    else
                    {
                        MessageBox.Show("Není vybraná žádná relace", "Chyba", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                else
                {
                    MessageBox.Show("Zařízení není připojené", "Chyba spojení", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Printing, ECG and text-report buttons delegate to the matching panel; the ...2 variants
        /// target panelKardio2.
        /// </summary>
        private void btnPrintHrv_Click(object sender, RoutedEventArgs e)
        {
            panelKardio.Print();
        }
        private void btnPrintHrv_Click2(object sender, RoutedEventArgs e)
        {
            panelKardio2.Print();
        }

        private void btnPrintHrvAdvanced_Click(object sender, RoutedEventArgs e)
        {
            panelKardio.PrintAdvanced();
        }
        private void btnPrintHrvAdvanced_Click2(object sender, RoutedEventArgs e)
        {
            panelKardio2.PrintAdvanced();
        }

        private void btnEcg_Click(object sender, RoutedEventArgs e)
        {
            // The ECG view receives Refresh so the control can be reloaded from there.
            panelKardio.ShowEcg(Refresh);
        }

        private void btnEcg_Click2(object sender, RoutedEventArgs e)
        {
            panelKardio2.ShowEcg(Refresh);
        }

        private void btnPrintBia_Click(object sender, RoutedEventArgs e)
        {
            panelBIA.Print();
        }


        /// <summary>
        /// After the panel deletes its record, BIAs are reloaded and the first remaining one, or
        /// null, is shown.
        /// </summary>
        private async void btnDeleteBia_Click(object sender, RoutedEventArgs e)
        {
            panelBIA.Delete();
            await Sessions.LoadBIA(session);
            panelBIA.SetData(session.BIAs.FirstOrDefault());
        }

        /// <summary>
        /// After deletion the first panel shows the first HRV record whatever its PANEL3 flag,
        /// without the selection rules Refresh applies.
        /// </summary>
        private async void btnDeleteHrv_Click(object sender, RoutedEventArgs e)
        {
            panelKardio.Delete();
            await Sessions.LoadHRV_PPG(session);
            panelKardio.SetData(session.HRPs.FirstOrDefault(x => x.Type == HRPType.HRV));
        }
        /// <summary>
        /// The second panel shows the first remaining HRV record tagged PANEL3.
        /// </summary>
        private async void btnDeleteHrv_Click2(object sender, RoutedEventArgs e)
        {
            panelKardio2.Delete();
            await Sessions.LoadHRV_PPG(session);
            panelKardio2.SetData(session.HRPs.FirstOrDefault(x => x.Type == HRPType.HRV && x.Flags.HasFlag(BTestFlags.PANEL3)));
        }
        /// <summary>
        /// The latest DYN record is read straight from a short-lived database context, disposed by
        /// the using block. This query does not filter on Smazano.
        /// </summary>
        private async void btnDeletePpg_Click(object sender, RoutedEventArgs e)
        {
            panelDyn.Delete();
            if (session != null)
            {
                using (var db = DB.GetModel())
                {
                    var dyn = db.DYNMeasurements.Where(d => d.SessionId == session.Id).OrderByDescending(d => d.Time).FirstOrDefault();
                    panelDyn.SetData(dyn);
                }
            }
        }

        private void btnPrintPpg_Click(object sender, RoutedEventArgs e)
        {
            panelDyn.Print();
        }

        /// <summary>
        /// Opens the text report for the first HRV panel; the ...2 handler does the same for the
        /// second.
        /// </summary>
        private void btnHrvText_Click(object sender, RoutedEventArgs e)
        {
            panelKardio.ShowTextReport();
        }

        private void btnHrvText_Click2(object sender, RoutedEventArgs e)
        {
            panelKardio2.ShowTextReport();
        }

        /// <summary>
        /// The raw BIA view is limited to researchers; others get a warning.
        /// </summary>
        private void btnBiaDetails_Click(object sender, RoutedEventArgs e)
        {
            if (Globals.IsResearcher())
            {
                panelBIA.ShowRaw();
            }
            else
            {
                MessageBox.Show("Tato funkce je dostupná pouze ve výzkumné verzi alsarex BodyTest", "Varování", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The impedance curve view has no researcher check.
        /// </summary>
        private void btnImpCurve_Click(object sender, RoutedEventArgs e)
        {
            panelBIA.ShowRawCurve();
        }

        /// <summary>
        /// A trend needs more than one session with BIA records. Example: three sessions of which
        /// two have BIAs give a count of 2, so the report is shown; with fewer the click does
        /// nothing. A missing client passes id 0, and the file name uses the current time.
        /// </summary>
        internal async void btnPrint_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (Sessions.SessionsList != null)
                {
                    if (Sessions.SessionsList.Count(x => x.BIAs?.Count > 0) > 1)
                    {
                        var date = DateTime.Now;
                        PdfReport.ShowReport(new BasicTrend(Sessions.Client?.Id ?? 0), 
                            PageOrientation.Portrait, $"TREND_{date:yyyy_MM_dd_HH_mm_ss}.pdf");
                    }
                }
            }
            catch (Exception ex)
            {
                Errors.Log("BIA2 Report", ex, true);
            }
        }
        /// <summary>
        /// Same rule as btnPrint_Click but builds the AdvTrend report under a TREND2 file-name
        /// prefix.
        /// </summary>
        private void btnPrintBia2_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (Sessions.SessionsList != null)
                {
                    if (Sessions.SessionsList.Count(x => x.BIAs?.Count > 0) > 1)
                    {
                        var date = DateTime.Now;
                        PdfReport.ShowReport(new AdvTrend(Sessions.Client?.Id ?? 0), 
                            PageOrientation.Portrait, $"TREND2_{date:yyyy_MM_dd_HH_mm_ss}.pdf");
                    }
                }
            }
            catch (Exception ex)
            {
                Errors.Log("BIA2 Report", ex, true);
            }
        }

        /// <summary>
        /// Creates a combined (BIA + HRV + PPG) report for the opened visit and
        /// shows it in the report preview. When the data could be shared, a QR code
        /// with the link to the shared results is embedded in the report.
        /// </summary>
        private async void btnPrintCombined_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The session and the client are both needed to build the report and its client
                // info.
                if (session == null || Sessions.Client == null)
                {
                    MessageBox.Show("Nejprve vyberte návštěvu.", "Souhrnný report", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // Disabling the button blocks a second click during the awaits. The finally block
                // re-enables it on every exit, including the early returns.
                if (sender is Button button)
                    button.IsEnabled = false;

                // Both collections are reloaded so the report uses current data, not what Refresh
                // loaded earlier.
                await Sessions.LoadBIA(session);
                await Sessions.LoadHRV_PPG(session);

                // The newest BIA record not marked Smazano.
                BIAMeasurement bia = session.BIAs?
                    .Where(x => !x.Smazano)
                    .OrderByDescending(x => x.Time)
                    .FirstOrDefault();

                // Sorting by a bool in descending order puts HRV_SHORT first, then newest first.
                // Example: a LONG record at 10:00 and a SHORT one at 9:00 give the SHORT one.
                HRPMeasurement hrv = session.HRPs?
                    .Where(x => !x.Smazano && x.Type == HRPType.HRV
                                && (x.Analysis == HRPDefaultAnalysis.HRV_SHORT
                                    || x.Analysis == HRPDefaultAnalysis.HRV_LONG
                                    || x.Analysis == HRPDefaultAnalysis.None))
                    .OrderByDescending(x => x.Analysis == HRPDefaultAnalysis.HRV_SHORT)
                    .ThenByDescending(x => x.Time)
                    .FirstOrDefault();

                // DYN data is read directly from the database, keeping only records not marked
                // Smazano, newest first.
                DYNMeasurement dyn;
                using (var db = DB.GetModel())
                {
                    dyn = db.DYNMeasurements
                        .Where(d => d.SessionId == session.Id && !d.Smazano)
                        .OrderByDescending(d => d.Time)
                        .FirstOrDefault();
                }

                // One measurement of any kind is enough to build the report.
                if (bia == null && hrv == null && dyn == null)
                {
                    MessageBox.Show("Návštěva neobsahuje žádné měření (BIA, HRV ani sílu stisku).", "Souhrnný report", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                var data = CombinedReportBuilder.Build(session, Sessions.Client, bia, hrv, dyn);

                // A null link means nothing could be shared. The report is then built without a QR
                // code; otherwise the QR uses module size 8 and QRCoder error-correction level M.
                string link = await Nd2Share.GetOrCreateLinkAsync(data, bia, hrv, dyn);
                System.Windows.Media.Imaging.BitmapSource qr = link != null ? QrImage.Create(link, 8, QRCoder.QRCodeGenerator.ECCLevel.M) : null;

                // The file name uses the session's date rather than the current time.
                PdfReport.ShowReport(
                    new CombinedReport(data, qr, DBSettings.GetImage("LOGO"), Sessions.GetClientInfo()),
                    PageOrientation.Portrait,
                    $"SOUHRN_{session.Date:yyyy_MM_dd_HH_mm_ss}.pdf");

                // The warning comes after the preview, so the report is still shown without the QR
                // code.
                if (link == null)
                {
                    MessageBox.Show(
                        "Report byl vytvořen bez QR kódu – data se nepodařilo odeslat do WelroBex " +
                        "(zkontrolujte připojení nebo nastavení ND2_URL).",
                        "Souhrnný report", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                Errors.Log("Souhrnný report", ex, true);
            }
            finally
            {
                if (sender is Button button)
                    button.IsEnabled = true;
            }
        }

    }

}
