using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using JalneLor.Crypto;
using JalneLor.Device;
using JalneLor.Export;
using JalneLor.Helpers;
using JalneLor.Model;
using JalneLor.Sharing;
using Syncfusion.Licensing;

namespace JalneLor
{
    public partial class MainWindow : Window
    {
        private bool fullscreen;
        private Services.PolarH10BackgroundService? _polarH10Service;
        private StringBuilder bleLog = new StringBuilder();

        public MainWindow()
        {
            try
            {
                DBSettings.GetKey("TEST");
                BTModel.Backup();
            }
            catch (Exception ex)
            {
                Errors.Log(null, ex);
                MessageBox.Show("Kritická chyba při přístupu k databázi: " + ex.ToString(), "Chyba", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            try
            {
                SyncfusionLicenseProvider.RegisterLicense("YOUR_SYNCFUSION_LICENSE_KEY");
            }
            catch (Exception ex)
            {
                Errors.Log(null, ex);
                MessageBox.Show("Kritická chyba SF: " + ex.ToString(), "Chyba", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            InitializeComponent();
        }

        public async Task NewMessageHandler(string message)
        {
            try
            {
                if (BTShareAzure.ShareMode == ShareMode.Sender)
                {
                    return;
                }
                if (message.StartsWith("M:"))
                {
                    message = message.Substring(2);
                    MessageBox.Show(await DataBlobs.DecodeBlob(message, BTShareAzure.encriptionKeyTxt), "Nová zpráva", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    return;
                }
                if (message.StartsWith("S:"))
                {
                    message = message.Substring(2);
                    BTSharedMessage data = await DataBlobs.DownloadBlob<BTSharedMessage>(BTShareAzure.hmac + "/" + message + ".btsm", BTShareAzure.encriptionKeyTxt);
                    if (MessageBox.Show($"Přijmout návštěvu {data.ClientData.First().PrivateData.Identifier} ze dne {data.ClientData.First().Sessions.First().Date:f}?", "Nová návštěva", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        await BTShareAzure.Import(data, message);
                        await Dispatcher.InvokeAsync(async () =>
                        {
                            await ReloadData(data.ClientData.First().Zalozen);
                        });
                        MessageBox.Show("Návštěva byla úspěšně importována", "Nová návštěva", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    }
                }
                else if (message.StartsWith("C:"))
                {
                    message = message.Substring(2);
                    BTSharedMessage data = await DataBlobs.DownloadBlob<BTSharedMessage>(BTShareAzure.hmac + "/" + message + ".btsm", BTShareAzure.encriptionKeyTxt);
                    if (MessageBox.Show($"Přijmout data klienta {data.ClientData.First().PrivateData.Identifier}, ročník {data.ClientData.First().PrivateData.Narozen?.Year}?", "Nový klient", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        await BTShareAzure.Import(data, message);
                        await Dispatcher.InvokeAsync(async () =>
                        {
                            await ReloadData(data.ClientData.First().Zalozen);
                        });
                        MessageBox.Show("Klient byl úspěšně importován", "Nový klient", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    }
                }
            }
            catch (Exception ex)
            {
                Errors.Log(null, ex);
            }
        }

        private async Task ReloadData(DateTime selectByZalozen)
        {
            await Clients.RefreshAsync(listBoxClients, cmbClientGroup, false, selectByZalozen);
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                Task.Run(() => PCID.fingerprint = PCID.GenerateFingerprint());
            }
            catch { }
            if (!DesignerProperties.GetIsInDesignMode(this))
            {
                Title = "alsarex BodyTest " + Updater.Check.Version;
                try
                {
                    Plugins.LoadCommands();
                }
                catch (Exception ex1)
                {
                    MessageBox.Show($"Kritická chyba při přístupu k pluginu: {ex1}", "Chyba", MessageBoxButton.OK, MessageBoxImage.Error);
                    Application.Current.Shutdown(-1);
                    return;
                }
                BTMonitor.StartMonitor(this);
                // private mode: the clients are shown once the password is given
                paswordInput.ShowPrompt(this);
                while (paswordInput.Visibility == Visibility.Visible)
                    await Task.Delay(200);
                await Clients.RefreshAsync(listBoxClients, cmbClientGroup);
                Clients.Unlock();
                Dialogs.RegisterGrid(dialogGrid);
                Updater.Check.CheckUpdate();

                try
                {                    
                    await BTShareAzure.InitSharing(NewMessageHandler);
                    if (BTShareAzure.IsEnabled)
                    {
                        menuSharing.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        menuSharing.Visibility = Visibility.Hidden;
                    }
                }
                catch (HttpRequestException ex)
                {
                    Errors.Log(null, ex);
                    txtStatusRight.Text = "Offline, sdílení vypnuto!";                    
                    menuSharing.Visibility = Visibility.Hidden;
                }
                catch (Exception ex)
                {
                    Errors.Log(null, ex);
                    txtStatusRight.Text = "Chyba při inicializaci sdílení: " + ex.Message;
                    menuSharing.Visibility = Visibility.Hidden;
                }

                try
                {
                    await InitializePolarH10ServiceAsync();                   
                }
                catch (Exception ex)
                {
                    if (License.Globals.IsResearcher())
                    {
                        MessageBox.Show($"Chyba při otevírání BLE: {ex}", "Chyba", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
        }

        private async void Window_Closing(object sender, CancelEventArgs e)
        {
            try
            {
                BTMonitor.TerminateMonitor();

                if (_polarH10Service != null)
                {
                    Errors.Log("Stopping Polar H10 Service...");
                    _polarH10Service.StatusChanged -= PolarH10Service_StatusChanged;
                    await _polarH10Service.StopAsync();
                    _polarH10Service.Dispose();
                    _polarH10Service = null;
                    Errors.Log("Polar H10 Service stopped.");
                }
                
                var ecgAdapter = BTDevice.bleEcgDevice;
                if (ecgAdapter != null)
                {
                    Errors.Log("Calling StopEcg on BTDevice.bleEcgDevice (Adapter)...");
                    await ecgAdapter.StopEcg(); 
                    BTDevice.bleEcgDevice = null; // Clear it 
                }
                await BTShareAzure.CloseConnection();
            }
            catch (Exception ex)
            {
                Errors.Log($"Error during window closing cleanup: {ex}");
            }
        }

        private void menuSettings_Click(object sender, RoutedEventArgs e)
        {
            var settingsWindow = new Windows.Settings();
            settingsWindow.ShowDialog();
        }

        private async void btnAddClient_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Clients.Lock();
                bool reloadData = Clients.New();
                if (reloadData)
                {
                    await Clients.RefreshAsync(listBoxClients, cmbClientGroup, true);
                    txtClientSearch.Text = "";
                    cmbClientGroup.SelectedIndex = -1;
                }
            }
            finally
            {
                Clients.Unlock();
            }
        }

        private void cmbClientGroup_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Clients.SearchChanged(cmbClientGroup.SelectedItem as string, txtClientSearch.Text);
        }

        private void txtClientSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            Clients.SearchChanged(cmbClientGroup.SelectedItem as string, txtClientSearch.Text);
        }

        private async void listBoxClients_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (listBoxClients.SelectedIndex >= 0)
            {
                if (!Clients.Edit(listBoxClients.SelectedItem as Client))
                {
                    await Clients.RefreshAsync(listBoxClients, cmbClientGroup);
                }
            }
            listBoxClients.Items.Refresh();
        }

        private async void listBoxClients_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (listBoxClients.SelectedIndex != -1)
                {
                    txtSessionSearch.Text = "";
                    groupNavstevy.IsEnabled = true;
                    await Sessions.RefreshAsync(listBoxCheckups, listBoxClients.SelectedItem as Client, true);
                }
                else
                {
                    groupNavstevy.IsEnabled = false;
                }
            }
            catch (Exception ex)
            {
                await Errors.LogAsync(null, ex);
            }
        }

        private async void btnAddSession_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Sessions.Lock();
                bool reloadData = await Sessions.New();
                if (reloadData)
                {
                    await Sessions.RefreshAsync(listBoxCheckups, listBoxClients.SelectedItem as Client, true);
                    txtSessionSearch.Text = "";
                }
            }
            finally
            {
                Sessions.Unlock();
            }
        }

        private void txtSessionSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            Sessions.SearchChanged(txtSessionSearch.Text);
        }

        private async void listBoxCheckups_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                listBoxCheckups.IsEnabled = false;
                if (listBoxCheckups.SelectedIndex != -1)
                {
                    MasterDetail.IsEnabled = true;
                    await MasterDetail.Refresh(listBoxCheckups.SelectedItem as Session);
                }
                else
                {
                    MasterDetail.IsEnabled = false;
                    await MasterDetail.Refresh(null);
                }
            }
            catch (Exception ex)
            {
                await Errors.LogAsync(null, ex);
            }
            finally
            {
                listBoxCheckups.IsEnabled = true;
            }
        }

        private void menuHelp_Click(object sender, RoutedEventArgs e)
        {
            BTFiles.Open("doc", "NP_BodyTest_manual.pdf");
        }

        private void menuAbout_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show($"alsarex BodyTest\nVerze {Updater.Check.Version}", "O programu", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {

            bool isControl = Keyboard.Modifiers == ModifierKeys.Control;
            bool isShift = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
            bool isCtrlShift = (Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) == (ModifierKeys.Control | ModifierKeys.Shift);
            if (BTModel.IsDeveloper())
            {
                if (e.Key == Key.D && isControl) // CTRL+D
                {
                    new Device.DirectMode().ShowDialog();
                }
                if (e.Key == Key.B && isControl) // CTRL+B
                {
                    File.WriteAllText(Path.Combine(BTModel.AppDataFolder(), "blelog.txt"), bleLog.ToString());
                }
                if (e.Key == Key.R && isControl) // CTRL+R
                {
                    if (Sessions.Session is not null && Sessions.Session.BIAs is not null)
                    {
                        try
                        {
                            using (BTModelBase dbContext = DB.GetModel())
                            {
                                foreach (var item in Sessions.Session.BIAs)
                                {
                                    BIAMeasurement bm = dbContext.BIAMeasurements.Include(x => x.Session).FirstOrDefault(x => x.Id == item.Id);
                                    bm.Results = null;
                                    BIADataResults calc = bm.GetData<BIAData>().Calculate(bm.Session.Identifier ?? bm.Session.Note);
                                    calc.Date = bm.Time;
                                    bm.SetResults(calc);
                                    item.Results = bm.Results;
                                    dbContext.SaveChanges();
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Errors.Log(null, ex, true);
                        }
                    }
                }
                if (e.Key == Key.F12)
                {
                    OpenConsoleWindow(this, null);
                }
                if (e.Key == Key.F7)
                {
                    var devTools = new Windows.DevTools();
                    devTools.Show();
                }
            }
            if (e.Key == Key.F11)
            {
                fullscreen = !fullscreen;
                if (fullscreen)
                {
                    WindowState = WindowState.Normal;
                    WindowStyle = WindowStyle.None;
                    WindowState = WindowState.Maximized;
                    Left = 0;
                    Top = 0;
                    Width = SystemParameters.PrimaryScreenWidth;
                    Height = SystemParameters.PrimaryScreenHeight;
                }
                else
                {
                    WindowStyle = WindowStyle.SingleBorderWindow;
                    WindowState = WindowState.Maximized;
                }
            }
            if (e.Key == Key.E && isControl && !isShift) // CTRL+E
            {
                new Export.ExportHrv().ShowDialog();
            }
            if (e.Key == Key.E && isCtrlShift) // CTRL+SHIFT+E
            {
                new Export.ExcelExport().ShowDialog();
            }
        }


        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool AllocConsole();

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr GetStdHandle(int nStdHandle);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool SetStdHandle(int nStdHandle, IntPtr handle);

        const int STD_OUTPUT_HANDLE = -11;
        const int STD_ERROR_HANDLE = -12;
        const int STD_INPUT_HANDLE = -10;

        private void OpenConsoleWindow(object sender, RoutedEventArgs e)
        {
            // Allocate a new console for the current process
            if (!AllocConsole())
            {
                MessageBox.Show("Failed to open console window.");
                return;
            }

            // Redirect standard output streams to the console
            IntPtr stdOutputHandle = GetStdHandle(STD_OUTPUT_HANDLE);
            IntPtr stdInputHandle = GetStdHandle(STD_INPUT_HANDLE);
            IntPtr stdErrorHandle = GetStdHandle(STD_ERROR_HANDLE);

            SetStdHandle(STD_OUTPUT_HANDLE, stdOutputHandle);
            SetStdHandle(STD_INPUT_HANDLE, stdInputHandle);
            SetStdHandle(STD_ERROR_HANDLE, stdErrorHandle);

            var stdOut = Console.OpenStandardOutput();
            var stdIn = Console.OpenStandardInput();
            var stdErr = Console.OpenStandardError();

            Console.SetOut(new StreamWriter(stdOut) { AutoFlush = true });
            Console.SetIn(new StreamReader(stdIn));
            Console.SetError(new StreamWriter(stdErr) { AutoFlush = true });

            Console.WriteLine("Console window opened successfully.");
        }

        private async void menuExportAll_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog saveFileDialog = new SaveFileDialog
            {
                Filter = "Bodytest (*.npb)|*.npb|All files (*.*)|*.*"
            };
            if (saveFileDialog.ShowDialog() == true)
            {
                await Database.ExportAll(saveFileDialog.FileName);
            }
        }

        private async void menuExportOne_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog saveFileDialog = new SaveFileDialog
            {
                Filter = "Bodytest (*.npb)|*.npb|All files (*.*)|*.*"
            };
            if (saveFileDialog.ShowDialog() == true)
            {
                await Database.Export(saveFileDialog.FileName, listBoxClients.SelectedItem as Client);
            }
        }

        private async void menuImport_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog
            {
                Filter = "Bodytest (*.npb)|*.npb|All files (*.*)|*.*",
                Multiselect = false
            };
            if (openFileDialog.ShowDialog() == true)
            {
                await Database.Import(openFileDialog.FileName);
                await Clients.RefreshAsync(listBoxClients, cmbClientGroup, true);
            }
        }

        private void menuBasicTrend_Click(object sender, RoutedEventArgs e)
        {
            MasterDetail.btnPrint_Click(sender, e);
        }

        private async void menuShareC_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                await BTShareAzure.SendClient(Sessions.Client);
            }
            catch (Exception ex)
            {
                Errors.Log(null, ex, true);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        private async void menuShareS_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                await BTShareAzure.SendSession(Sessions.Session);
            }
            catch (Exception ex)
            {
                Errors.Log(null, ex, true);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        private void menuShareM_Click(object sender, RoutedEventArgs e)
        {
            var msg = new Sharing.SharedMessage();
            msg.ShowDialog();
        }

        private async void menuShareZ_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (MessageBox.Show("Chcete vytvoři online zálohu databáze na serveru AlsaRex? Tato služba je poskytována zdarma pro databáze do 500MB. Databáze je šifrována kódem pro sdílení, v případě jeho ztráty nebude možné zálohu obnovit.", "Záloha", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    byte[] existingContent = BTFiles.ReadFileWithSharing(BTModel.GetBackupDBLocation());
                    if (existingContent.Length > 524288000)
                    {
                        MessageBox.Show("Databáze je příliš velká pro tuto službu", "Chyba", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                    Mouse.OverrideCursor = Cursors.Wait;
                    await DataBlobs.UploadBlobBackup($"{BTShareAzure.hmac}/{Environment.MachineName}/{Environment.UserName}.bak", existingContent, BTShareAzure.encriptionKeyTxt);
                    MessageBox.Show("Záloha byla úspěšně vytvořena", "Záloha", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }
            }
            catch (Exception ex)
            {
                Errors.Log(null, ex);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        private async void menuShareD_Click(object sender, RoutedEventArgs e)
        {
            var importDialog = new Sharing.ImportSdileni();
            importDialog.ShowDialog();
            await Clients.RefreshAsync(listBoxClients, cmbClientGroup);
        }

        private async Task InitializePolarH10ServiceAsync()
        {
            if (!File.Exists(Path.Combine(BTModel.AppDataFolder(), "ble.txt")))
            {
                UpdatePolarUiStatus(Services.PolarH10Status.Disabled);
                Errors.Log("Polar H10 config file not found, service disabled.");
                return;
            }

            try
            {
                _polarH10Service = new Services.PolarH10BackgroundService("ble.txt");
                _polarH10Service.StatusChanged += PolarH10Service_StatusChanged;

                _polarH10Service.LogMessage += (s, msg) => {
                    Console.WriteLine(msg);
                    bleLog.AppendLine(msg);
                };

                await _polarH10Service.StartAsync(); // MainWindow calls start
            }
            catch (Exception ex)
            {
                Errors.Log($"Failed to initialize Polar H10 service: {ex}", null, true);
                UpdatePolarUiStatus(Services.PolarH10Status.Error);
            }
        }

        private void PolarH10Service_StatusChanged(object? sender, Services.PolarH10Status status)
        {
            // Ensure UI updates happen on the UI thread
            Dispatcher.InvokeAsync(() =>
            {
                UpdatePolarUiStatus(status);
            });
        }

        private void UpdatePolarUiStatus(Services.PolarH10Status status)
        {
            // Update text and icon based on status
            string statusText = "Polar H10: ";
            MaterialDesignThemes.Wpf.PackIconKind iconKind = MaterialDesignThemes.Wpf.PackIconKind.BluetoothOff;
            System.Windows.Media.Brush iconColor = System.Windows.Media.Brushes.Gray;

            switch (status)
            {
                case Services.PolarH10Status.Disabled:
                    statusText += "Disabled (No config)";
                    iconKind = MaterialDesignThemes.Wpf.PackIconKind.BluetoothOff;
                    iconColor = System.Windows.Media.Brushes.Gray;
                    break;
                case Services.PolarH10Status.Initializing:
                    statusText += "Initializing...";
                    iconKind = MaterialDesignThemes.Wpf.PackIconKind.BluetoothSettings;
                    iconColor = System.Windows.Media.Brushes.DarkOrange;
                    break;
                case Services.PolarH10Status.NoAdapter:
                    statusText += "No Bluetooth Adapter";
                    iconKind = MaterialDesignThemes.Wpf.PackIconKind.BluetoothOff;
                    iconColor = System.Windows.Media.Brushes.Red;
                    break;
                case Services.PolarH10Status.Scanning:
                    statusText += "Scanning...";
                    iconKind = MaterialDesignThemes.Wpf.PackIconKind.Bluetooth;
                    iconColor = System.Windows.Media.Brushes.DodgerBlue;
                    break;
                case Services.PolarH10Status.DeviceFound:
                    statusText += "Device Found";
                    iconKind = MaterialDesignThemes.Wpf.PackIconKind.Bluetooth;
                    iconColor = System.Windows.Media.Brushes.DodgerBlue;
                    break;
                case Services.PolarH10Status.Connecting:
                    statusText += "Connecting...";
                    iconKind = MaterialDesignThemes.Wpf.PackIconKind.BluetoothConnect;
                    iconColor = System.Windows.Media.Brushes.DarkOrange;
                    break;
                case Services.PolarH10Status.Connected:
                    statusText += "Connected";
                    iconKind = MaterialDesignThemes.Wpf.PackIconKind.BluetoothConnect;
                    iconColor = System.Windows.Media.Brushes.Green;
                    break;
                case Services.PolarH10Status.Streaming:
                    statusText += "Streaming ECG";
                    iconKind = MaterialDesignThemes.Wpf.PackIconKind.Pulse;
                    iconColor = System.Windows.Media.Brushes.LimeGreen;
                    break;
                case Services.PolarH10Status.Disconnected: // Could be specific disconnection or final state
                    statusText += "Disconnected";
                    iconKind = MaterialDesignThemes.Wpf.PackIconKind.BluetoothOff;
                    iconColor = System.Windows.Media.Brushes.OrangeRed;
                    break;
                case Services.PolarH10Status.Error:
                    statusText += "Error";
                    iconKind = MaterialDesignThemes.Wpf.PackIconKind.AlertCircle;
                    iconColor = System.Windows.Media.Brushes.Red;
                    break;
                default:
                    statusText += "Unknown";
                    iconKind = MaterialDesignThemes.Wpf.PackIconKind.HelpCircleOutline;
                    iconColor = System.Windows.Media.Brushes.Gray;
                    break;
            }

            txtPolarStatus.Text = statusText;
            iconPolarStatus.Kind = iconKind;
            iconPolarStatus.Foreground = iconColor;

            // Ensure StackPanel holding the icon and text is visible if the service is running
            // And potentially hidden if service is disabled.
            if (iconPolarStatus.Parent is System.Windows.FrameworkElement parent)
            {
                parent.Visibility = (status == Services.PolarH10Status.Disabled) ? Visibility.Collapsed : Visibility.Visible;
            }
        }
    }
}
