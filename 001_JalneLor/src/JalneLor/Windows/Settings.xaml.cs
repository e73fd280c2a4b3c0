/*
 * Shows and edits the application's settings in a WPF window. It reads key/value rows from the
 * local database into controls, writes them back on save, and manages the location and backups of
 * the SQLite database file. Window_Loaded fills the controls from the Settings rows, then from
 * user environment variables, then from the database tab. Only after that does it set initDone, so
 * change handlers ignore the values that loading puts into the controls. Saving updates or adds a
 * row for each key, and writes the environment variables only when a handler has set updateSit. A
 * location change saves the configuration and restarts the application, and a data move is only
 * recorded in PendingDatabaseMove.
 */
using Microsoft.Win32;
using Microsoft.EntityFrameworkCore;
using JalneLor.Crypto;
using JalneLor.Helpers;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using static JalneLor.Windows.DatabaseLocationManager;

namespace JalneLor.Windows
{
    /// <summary>
    /// Interaction logic for Settings.xaml
    /// </summary>
    public partial class Settings : Window
    {
        /// <summary>
        /// Becomes true in the finally block of Window_Loaded; until then txtDbCode_TextChanged and
        /// cbActSitovka_Checked do not react, so filling the controls is not taken as a user edit.
        /// </summary>
        bool initDone = false;
        /// <summary>
        /// Set by the code-box, checkbox and file-load handlers; btnSave_Click writes the two
        /// environment variables only when this is true.
        /// </summary>
        bool updateSit = false;
        /// <summary>
        /// Path chosen in btnSelectLogo_Click during this session; empty means no new logo was
        /// picked, and then saving leaves the LOGO rows untouched (Window_Loaded never sets it).
        /// </summary>
        private string logoImage = "";
        /// <summary>
        /// Guards InitializeDatabaseTab so the configuration is loaded into the tab only once.
        /// </summary>
        private bool isDatabaseTabInitialized = false;
        /// <summary>
        /// Assigned only by InitializeDatabaseTab when SQLite is active; the location and backup
        /// handlers change it in place and persist it through SaveConfiguration.
        /// </summary>
        private DbConfig? dbConfig;
        public Settings()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Hides the database tab when SQLite is not in use; otherwise loads the configuration and
        /// shows the current file path and the last backup time.
        /// </summary>
        private void InitializeDatabaseTab()
        {
            if (isDatabaseTabInitialized)
                return;

            // Check if using SQLite
            if (!DatabaseLocationManager.IsSqliteActive())
            {
                // Returns without setting isDatabaseTabInitialized, so a later call checks the
                // provider again and dbConfig stays unassigned.
                tabDatabase.Visibility = Visibility.Collapsed;
                return;
            }

            dbConfig = DatabaseLocationManager.GetConfiguration();
            txtDbLocation.Text = dbConfig.DatabaseLocation;

            // DateTime.MinValue means no backup has been recorded, and then the label keeps the
            // text it was given in XAML.
            if (dbConfig.LastBackupDate > DateTime.MinValue)
            {
                // Format is day.month.year hours:minutes with zero padding, on a 24-hour clock.
                txtLastBackup.Text = $"Poslední záloha: {dbConfig.LastBackupDate:dd.MM.yyyy HH:mm}";
            }

            isDatabaseTabInitialized = true;
        }

        /// <summary>
        /// Shows the selected PNG as a preview and remembers its path; nothing reaches the database
        /// until btnSave_Click.
        /// </summary>
        private void btnSelectLogo_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                OpenFileDialog openFileDialog = new OpenFileDialog
                {
                    Filter = "Image files (.png) | *.png"
                };

                if (openFileDialog.ShowDialog() == true)
                {
                    var uri = new Uri(openFileDialog.FileName, UriKind.Absolute);
                    imageLogo.Source = new BitmapImage(uri);
                    // Assigned after the image is built, so if loading the picture throws, the
                    // previously chosen path is kept.
                    logoImage = openFileDialog.FileName;
                }
            }
            catch (Exception ex)
            {
                Errors.Log("Chyba při načítání obrázku: " + ex.Message, ex);
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Fills the controls from every stored setting, then the network-code fields from
        /// environment variables, then the database tab, with a wait cursor throughout.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                using (var db = DB.GetLocalModel())
                {
                    // Each row gets its own try block, so one bad value is logged and the
                    // remaining settings still load; keys not listed in the switch are ignored.
                    foreach (var sett in db.Settings)
                    {
                        try
                        {
                            switch (sett.Key)
                            {
                                case "PNAME":
                                    txtProName.Text = sett.Value;
                                    break;
                                case "PEMAIL":
                                    txtEmail.Text = sett.Value;
                                    break;
                                case "PADRESA":
                                    txtContact.Text = sett.Value;
                                    break;
                                case "ACODE":
                                    txtActCode.Text = sett.Value;
                                    break;
                                case "LOGO":
                                    // LOGO holds a file path; if that file is gone, the picture
                                    // bytes stored in Blobs under the same key (written by
                                    // btnSave_Click) are shown instead.
                                    if (System.IO.File.Exists(sett.Value))
                                    {
                                        var uri = new Uri(sett.Value, UriKind.Absolute);
                                        imageLogo.Source = new BitmapImage(uri);
                                    }
                                    else
                                    {
                                        var x = db.Blobs.FirstOrDefault(x => x.Key == "LOGO");
                                        if (x != null)
                                        {
                                            imageLogo.Source = Images.BytesToImage(x.Value);
                                        }
                                    }
                                    break;
                                case "HRV2":
                                    // A checkbox is ticked only for the exact, case-sensitive
                                    // value "true"; anything else leaves it unchecked, and
                                    // btnSave_Click writes "true" or "false".
                                    cbHrv2.IsChecked = sett.Value == "true";
                                    break;
                                case "PRIVATE":
                                    cbPrivate.IsChecked = sett.Value == "true";
                                    break;
                                case "NIMH":
                                    cbNimh.IsChecked = sett.Value == "true";
                                    break;
                                case "KLIPY":
                                    cbKlipy.IsChecked = sett.Value == "true";
                                    break;
                                case "SHAREKEY":
                                    txtShareCode.Text = sett.Value;
                                    break;
                                case "SHAREMODE":
                                    // Any value other than "receiver", including an empty one,
                                    // selects the send option.
                                    if (sett.Value == "receiver")
                                    {
                                        rbReceive.IsChecked = true;
                                    }
                                    else
                                    {
                                        rbSend.IsChecked = true;
                                    }
                                    break;
                            }

                        }
                        catch (Exception ex) { Errors.Log("Chyba při načítání nastavení " + sett.Key, ex); }
                    }
                }
                // An unset variable shows as an empty box, which in the finally block also
                // disables cbActSitovka.
                txtDbCode.Text = Environment.GetEnvironmentVariable("NPBTCNN") ?? "";
                var txt = Environment.GetEnvironmentVariable("NPBTCNNEN");
                cbActSitovka.IsChecked = false;
                // bool.TryParse ignores case, so the "True"/"False" text that btnSave_Click writes
                // from IsChecked.ToString() is read back; text it cannot parse leaves the box
                // unchecked.
                if (txt != null)
                    if (bool.TryParse(txt, out bool b)) cbActSitovka.IsChecked = b;

                // Runs after the settings loop, so if the database cannot be opened at all, the
                // outer catch skips the database tab.
                InitializeDatabaseTab();
            }
            catch (Exception ex) { Errors.Log("Chyba při načítání nastavení", ex); }
            finally
            {
                Mouse.OverrideCursor = null;
                // Set even when loading failed, so from here on edits to the code box and the
                // checkbox count as changes to save.
                initDone = true;
                // The checkbox can be used only while a code is present, the same rule
                // txtDbCode_TextChanged applies after loading.
                if (string.IsNullOrEmpty(txtDbCode.Text))
                {

                    this.cbActSitovka.IsEnabled = false;
                }
                else
                {
                    this.cbActSitovka.IsEnabled = true;
                }
            }
        }
        /// <summary>
        /// Opens Explorer in the folder that contains the configured database file.
        /// </summary>
        private void btnOpenDbLocation_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // GetDirectoryName returns null for a root path, and Directory.Exists(null) is
                // false, so that case ends in the "folder does not exist" message.
                string? folderPath = Path.GetDirectoryName(dbConfig.DatabaseLocation);
                if (Directory.Exists(folderPath))
                {
                    System.Diagnostics.Process.Start("explorer.exe", folderPath);
                }
                else
                {
                    MessageBox.Show("Složka neexistuje.", "Chyba", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                Errors.Log("Error opening database location", ex);
                MessageBox.Show("Chyba při otevírání složky: " + ex.Message, "Chyba",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void btnMoveToProgramData_Click(object sender, RoutedEventArgs e)
        {
            // The full target file path comes from DatabaseLocationManager and goes through the
            // same checks and restart as a custom folder.
            string newLocation = DatabaseLocationManager.GetProgramDataPath();
            ChangeDbLocation(newLocation);
        }

        private void btnCustomLocation_Click(object sender, RoutedEventArgs e)
        {
            var folderDialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = "Vyberte složku pro umístění databáze",
                ShowNewFolderButton = true
            };

            if (folderDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // The file name bt.db is added to the chosen folder; the backup zip uses the same
                // name for its entry.
                string newLocation = Path.Combine(folderDialog.SelectedPath, "bt.db");
                ChangeDbLocation(newLocation);
            }
        }

        /// <summary>
        /// Takes one of two paths. If the target file already exists, the user can switch to it
        /// without moving anything. Otherwise the user chooses whether the current data moves. Each
        /// successful path saves the configuration and restarts the application.
        /// </summary>
        private void ChangeDbLocation(string newLocation)
        {
            // Nothing happens for an empty path or the current one; the comparison is exact and
            // case-sensitive, so the same path written with different letter case goes on.
            if (string.IsNullOrEmpty(newLocation) || newLocation == dbConfig.DatabaseLocation)
                return;

            // Check if the target file already exists
            if (File.Exists(newLocation))
            {
                var overwriteResult = MessageBox.Show(
                    "Databáze na tomto umístění již existuje. Chcete přepnout na používání této existující databáze?\n\n" +
                    "Poznámka: Vaše aktuální data nebudou přesunuta ani sloučena s cílovou databází.",
                    "Databáze již existuje",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (overwriteResult == MessageBoxResult.No)
                    return;

                try
                {
                    dbConfig.DatabaseLocation = newLocation;
                    dbConfig.IsCustomLocation = true;
                    // Clearing the pending move ensures no earlier scheduled move is left in the
                    // configuration once the application switches to the existing file.
                    dbConfig.PendingDatabaseMove = null;
                    DatabaseLocationManager.SaveConfiguration(dbConfig);
                    txtDbLocation.Text = newLocation;

                    MessageBox.Show("Umístění databáze bylo změněno na existující databázi. Aplikace bude nyní restartována.",
                        "Restartování aplikace", MessageBoxButton.OK, MessageBoxImage.Information);

                    // The configuration has already been saved, because Restart launches a new
                    // instance and Shutdown then ends this one.
                    System.Windows.Forms.Application.Restart();
                    System.Windows.Application.Current.Shutdown();
                }
                catch (Exception ex)
                {
                    Errors.Log("Error changing database location to existing database", ex);
                    MessageBox.Show("Chyba při změně umístění databáze: " + ex.Message, "Chyba",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
                // Returns after both success and failure so the move prompt below is not shown for
                // an existing file.
                return;
            }

            var result = MessageBox.Show(
                "Změna umístění databáze vyžaduje restart aplikace. Chcete přesunout aktuální data do nového umístění?",
                "Změna umístění databáze",
                MessageBoxButton.YesNoCancel,
                MessageBoxImage.Question);

            // Yes schedules a move of the current data, No switches to the new path without taking
            // the data, and Cancel changes nothing.
            if (result == MessageBoxResult.Cancel)
                return;

            bool shouldMove = result == MessageBoxResult.Yes;

            try
            {
                // With a move, DatabaseLocation keeps the old path and only PendingDatabaseMove
                // records the target; the message below says the move happens at the next start.
                if (shouldMove)
                {
                    dbConfig.PendingDatabaseMove = newLocation;
                }
                else
                {
                    dbConfig.DatabaseLocation = newLocation;
                    dbConfig.PendingDatabaseMove = null;
                }
                dbConfig.IsCustomLocation = true;
                DatabaseLocationManager.SaveConfiguration(dbConfig);

                txtLocationWarning.Visibility = Visibility.Visible;
                txtDbLocation.Text = newLocation;

                MessageBox.Show("Umístění databáze bylo změněno. Aplikace bude nyní restartována" +
                    (shouldMove ? " a databáze bude přesunuta při dalším spuštění." : "."),
                    "Restartování aplikace", MessageBoxButton.OK, MessageBoxImage.Information);

                System.Windows.Forms.Application.Restart();
                System.Windows.Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                Errors.Log("Error changing database location", ex);
                MessageBox.Show("Chyba při změně umístění databáze: " + ex.Message, "Chyba",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Copies the database to a temporary file, zips that copy under the entry name bt.db,
        /// deletes the copy, then records and shows the backup time.
        /// </summary>
        private void btnBackupDatabase_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var saveDialog = new SaveFileDialog
                {
                    Filter = "Zip Files (*.zip)|*.zip",
                    FileName = $"JalneLor_Backup_{DateTime.Now:yyyy-MM-dd}.zip",
                    Title = "Uložit zálohu databáze"
                };

                if (saveDialog.ShowDialog() == true)
                {
                    Mouse.OverrideCursor = Cursors.Wait;
                    try
                    {
                        string dbPath = dbConfig.DatabaseLocation;
                        // GetTempFileName creates an empty file, which the copy overwrites because
                        // overwrite is true.
                        string tempFile = Path.GetTempFileName();

                        // Forces a collection and waits for finalizers, so objects that are
                        // already unreachable and still hold the database file release it before
                        // the copy.
                        GC.Collect();
                        GC.WaitForPendingFinalizers();

                        // Make a copy of the file first to avoid locking issues
                        File.Copy(dbPath, tempFile, true);

                        // File.Create replaces any existing file at the chosen path; disposing the
                        // archive closes that stream and finishes the zip.
                        using (ZipArchive archive = new ZipArchive(File.Create(saveDialog.FileName), ZipArchiveMode.Create))
                        {
                            ZipFileExtensions.CreateEntryFromFile(archive, tempFile, "bt.db");
                        }

                        File.Delete(tempFile);

                        dbConfig.LastBackupDate = DateTime.Now;
                        DatabaseLocationManager.SaveConfiguration(dbConfig);
                        txtLastBackup.Text = $"Poslední záloha: {dbConfig.LastBackupDate:dd.MM.yyyy HH:mm}";

                        MessageBox.Show("Záloha byla úspěšně vytvořena.", "Záloha dokončena",
                            MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    catch (IOException ioEx) when ((ioEx.HResult & 0xFFFF) == 32) // ERROR_SHARING_VIOLATION
                    {
                        MessageBox.Show("Databáze je právě využívána a nelze vytvořit zálohu. " +
                            "Zkuste zavřít všechna okna aplikace a zkusit znovu.",
                            "Databáze je používána",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                    }
                    finally
                    {
                        Mouse.OverrideCursor = null;
                    }
                }
            }
            catch (Exception ex)
            {
                // Resets the cursor here as well because exceptions raised before the inner try,
                // such as from the dialog, skip the inner finally.
                Mouse.OverrideCursor = null;
                Errors.Log("Error creating database backup", ex);
                MessageBox.Show("Chyba při vytváření zálohy databáze: " + ex.Message, "Chyba",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// For each key, finds the row and overwrites its value or adds a new row, then commits
        /// everything with one SaveChanges before closing the window.
        /// </summary>
        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                using (var db = DB.GetLocalModel())
                {

                    var model = db.Settings.FirstOrDefault(x => x.Key == "SHAREKEY");
                    if (model == null)
                    {
                        db.Settings.Add(new JalneLor.Settings
                        {
                            Key = "SHAREKEY",
                            Value = txtShareCode.Text,
                        });
                    }
                    else
                    {
                        model.Value = txtShareCode.Text;
                    }
                    var m2 = db.Settings.FirstOrDefault(x => x.Key == "SHAREMODE");
                    if (m2 == null)
                    {
                        // Stores "receiver" or "sender", the two values Window_Loaded tells apart.
                        if (rbReceive.IsChecked.Value)
                        {
                            db.Settings.Add(new JalneLor.Settings
                            {
                                Key = "SHAREMODE",
                                Value = "receiver"
                            });
                        }
                        else
                        {
                            db.Settings.Add(new JalneLor.Settings
                            {
                                Key = "SHAREMODE",
                                Value = "sender"
                            });
                        }
                    }
                    else
                    {
                        if (rbReceive.IsChecked.Value)
                        {
                            m2.Value = "receiver";
                        }
                        else
                        {
                            m2.Value = "sender";
                        }
                    }
                    var s1 = db.Settings.FirstOrDefault(x => x.Key == "PNAME");
                    if (s1 == null)
                    {
                        db.Settings.Add(new JalneLor.Settings
                        {
                            Key = "PNAME",
                            Value = txtProName.Text,
                        });
                    }
                    else
                    {
                        s1.Value = txtProName.Text;
                    }
                    var s2 = db.Settings.FirstOrDefault(x => x.Key == "PEMAIL");
                    if (s2 == null)
                    {
                        db.Settings.Add(new JalneLor.Settings
                        {
                            Key = "PEMAIL",
                            Value = txtEmail.Text,
                        });
                    }
                    else
                    {
                        s2.Value = txtEmail.Text;
                    }
                    var s3 = db.Settings.FirstOrDefault(x => x.Key == "PADRESA");
                    if (s3 == null)
                    {
                        db.Settings.Add(new JalneLor.Settings
                        {
                            Key = "PADRESA",
                            Value = txtContact.Text,
                        });
                    }
                    else
                    {
                        s3.Value = txtContact.Text;
                    }
                    var s4 = db.Settings.FirstOrDefault(x => x.Key == "ACODE");
                    if (s4 == null)
                    {
                        db.Settings.Add(new JalneLor.Settings
                        {
                            Key = "ACODE",
                            Value = txtActCode.Text,
                        });
                    }
                    else
                    {
                        s4.Value = txtActCode.Text;
                    }

                    // The LOGO rows change only when a new picture was chosen; both the path and
                    // the file bytes are stored so loading can fall back to the bytes when the
                    // path no longer exists.
                    if (this.logoImage != "")
                    {
                        var l1 = db.Settings.FirstOrDefault(x => x.Key == "LOGO");
                        var l2 = db.Blobs.FirstOrDefault(x => x.Key == "LOGO");

                        if (l1 == null)
                        {
                            db.Settings.Add(new JalneLor.Settings
                            {
                                Key = "LOGO",
                                Value = logoImage,
                            });
                            db.Blobs.Add(new Blob
                            {
                                Key = "LOGO",
                                Value = File.ReadAllBytes(logoImage)
                            });
                        }
                        else
                        {
                            l1.Value = logoImage;
                            // With an existing LOGO setting, the blob is updated in place or added
                            // if it is missing.
                            if (l2 == null)
                            {
                                db.Blobs.Add(new Blob
                                {
                                    Key = "LOGO",
                                    Value = File.ReadAllBytes(logoImage)
                                });
                            }
                            else
                            {
                                l2.Value = File.ReadAllBytes(logoImage);
                            }
                        }
                    }

                    var p = db.Settings.FirstOrDefault(x => x.Key == "PRIVATE");
                    // A null IsChecked counts as unchecked, so only "true" or "false" is ever
                    // stored.
                    if (p == null) db.Settings.Add(new JalneLor.Settings { Key = "PRIVATE", Value = (cbPrivate.IsChecked ?? false) ? "true" : "false" });
                    else p.Value = (cbPrivate.IsChecked ?? false) ? "true" : "false";

                    var h = db.Settings.FirstOrDefault(x => x.Key == "HRV2");
                    if (h == null) db.Settings.Add(new JalneLor.Settings { Key = "HRV2", Value = (cbHrv2.IsChecked ?? false) ? "true" : "false" });
                    else h.Value = (cbHrv2.IsChecked ?? false) ? "true" : "false";

                    var n = db.Settings.FirstOrDefault(x => x.Key == "NIMH");
                    if (n == null) db.Settings.Add(new JalneLor.Settings { Key = "NIMH", Value = (cbNimh.IsChecked ?? false) ? "true" : "false" });
                    else n.Value = (cbNimh.IsChecked ?? false) ? "true" : "false";

                    var k = db.Settings.FirstOrDefault(x => x.Key == "KLIPY");
                    if (k == null) db.Settings.Add(new JalneLor.Settings { Key = "KLIPY", Value = (cbKlipy.IsChecked ?? false) ? "true" : "false" });
                    else k.Value = (cbKlipy.IsChecked ?? false) ? "true" : "false";

                    // One SaveChanges for all keys: if anything above throws, for example reading
                    // the logo file, nothing is written and the error is only logged.
                    db.SaveChanges();
                }
                // Target User stores the values for the user but does not change this process's
                // environment, which Window_Loaded reads; hence the restart request in
                // btnLoadAct_Click.
                if (updateSit)
                {
                    Environment.SetEnvironmentVariable("NPBTCNN", txtDbCode.Text, EnvironmentVariableTarget.User);
                    Environment.SetEnvironmentVariable("NPBTCNNEN", this.cbActSitovka.IsChecked.ToString(), EnvironmentVariableTarget.User);
                }
            }
            catch (Exception ex) { Errors.Log("Chyba při načítání nastavení", ex); }
            finally
            {
                Mouse.OverrideCursor = null;
            }
            // Runs after the finally block, so the window closes even when saving failed and the
            // error was only logged.
            Close();
        }

        /// <summary>
        /// Clears Results on every HRPMeasurement through DB.GetModel rather than the local model,
        /// then saves; the descending order does not change the outcome because every row is
        /// updated.
        /// </summary>
        private void btnClearData_Click(object sender, RoutedEventArgs e)
        {
            using (var db = DB.GetModel())
            {
                foreach (var m in db.HRPMeasurements.OrderByDescending(h => h.Id).ToList())
                {
                    m.Results = null;
                }
                db.SaveChanges();
            }
            MessageBox.Show("OK");
        }

        /// <summary>
        /// Puts the text of the chosen file into the code box, ticks the checkbox and marks the
        /// network settings for saving; the values take effect only after saving and a restart.
        /// </summary>
        private void btnLoadAct_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog
            {
                Filter = "NPCN files (.npcn) | *.npcn"
            };

            if (openFileDialog.ShowDialog() == true)
            {
                txtDbCode.Text = File.ReadAllText(openFileDialog.FileName);
                this.cbActSitovka.IsChecked = true;
                this.updateSit = true;
                MessageBox.Show("Po uložení nastavení restartujte aplikaci!");
            }
        }
        /// <summary>
        /// After loading, each edit enables the checkbox only when the box is not empty, and marks
        /// the code and checkbox for writing on save.
        /// </summary>
        private void txtDbCode_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (initDone)
            {
                if (string.IsNullOrEmpty(txtDbCode.Text))
                {

                    this.cbActSitovka.IsEnabled = false;
                }
                else
                {
                    this.cbActSitovka.IsEnabled = true;
                }
                this.updateSit = true;
            }
        }

        private void cbActSitovka_Checked(object sender, RoutedEventArgs e)
        {
            // Ignored while Window_Loaded sets the initial state, so only a tick by the user marks
            // the values for saving.
            if (this.initDone) this.updateSit = true;
        }

        private void btnDeleteAct_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the box raises txtDbCode_TextChanged, which disables the checkbox and sets
            // updateSit; on save, .NET deletes a user variable that is given an empty value.
            txtDbCode.Text = "";
            cbActSitovka.IsChecked = false;
        }

        private void btnTest_Click(object sender, RoutedEventArgs e)
        {
            var wn = new DeviceTestWindow();
            wn.ShowDialog();
        }

        /// <summary>
        /// Fills a new share code with random bytes and shows it in the box; it is stored only when
        /// btnSave_Click writes SHAREKEY.
        /// </summary>
        private void btnGenerateCode_Click(object sender, RoutedEventArgs e)
        {
            // Asks for confirmation only when a code is already present, because generating a new
            // one replaces it.
            if (!string.IsNullOrEmpty(txtShareCode.Text))
            {
                var result = MessageBox.Show("Opravdu chcete vygenerovat nový kód? Předchozí kód bude ztracen.", "Generování kódu", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (result != MessageBoxResult.Yes) return;
            }

            // Generate 16 bytes (128 bits) for a strong shared secret
            var bytes = new byte[16];
            // RandomNumberGenerator.Fill uses the platform's cryptographic random source, not
            // System.Random.
            RandomNumberGenerator.Fill(bytes);

            string shareKey = Base32.Encode(bytes, false);

            txtShareCode.Text = shareKey;
        }
    }
}
