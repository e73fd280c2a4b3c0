/*
 * Polls for the serial device on a timer and keeps the main window's connection status and battery
 * readout in step with it. On each tick with no device held, FindBiaDevice probes serial ports (a
 * forced port, or all ports with the last good one first) and the port that answers is saved. The
 * tick then updates the window through the dispatcher, drops the device when BTDevice reports an
 * error, checks the voltage while idle, and drops the device when a running mode has gone a minute
 * without data. Ticks take BTDevice.LockObject with TryEnter, so a tick is skipped while a
 * BTDevice command or another tick holds it. Dropping means disposing the port and setting
 * BTDevice.device to null, which makes the next tick search again.
 */
namespace JalneLor.Device
{
    using System;
    using System.Collections.Concurrent;
    using System.IO.Ports;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using JalneLor.License;
    using JalneLor.Model;
    using JalneLor.Updater;

    internal class BTMonitor
    {
        private static MainWindow window;

        /// <summary>
        /// Only the first call creates the timer, which fires first after 1 s and then every 5 s;
        /// later calls just replace the window that ticks update.
        /// </summary>
        public static void StartMonitor(MainWindow mainWindow)
        {
            window = mainWindow;
            if (timer == null)
                timer = new Timer(Timer_Tick, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(5));
        }

        /// <summary>
        /// Disposes the timer. Terminated, which stops the processing loop, is set only when a
        /// device is held, before its port is disposed.
        /// </summary>
        public static void TerminateMonitor()
        {
            if (timer != null)
                timer.Dispose();

            if (BTDevice.device != null)
            {
                BTDevice.Terminated = true;

                BTDevice.device.DisposePort();
            }
        }

        static Timer timer = null;
        // Porty deti v bměici vyhledvac
        static string lastSeenPort = DBSettings.GetKey("COMPORT");
        /// <summary>
        /// When the FORCECOMPORT setting is present, FindBiaDevice probes only that port.
        /// </summary>
        static string forceCOM = DBSettings.GetKey("FORCECOMPORT");
        internal static ConcurrentQueue<string> logBag = new ConcurrentQueue<string>();
        /// <summary>
        /// Counts ticks spent searching since the last success; after more than 3, the window shows
        /// the not-found state, but every tick keeps searching.
        /// </summary>
        static volatile int retryCnt = 0;
        static DateTime lastRetry = DateTime.Now.AddMinutes(-10);

        private static void Timer_Tick(object state)
        {
            // System.Threading.Timer callbacks run on pool threads and can overlap; TryEnter makes
            // a tick give up at once when another tick or a locked BTDevice method holds the lock.
            if (Monitor.TryEnter(BTDevice.LockObject))
            {
                try
                {
                    // Pokud si jsem jistý, že jsem přístroj ještě neviděl, používám bezpečnější způsob hledání přístroje
                    if (BTDevice.device == null)
                    {
                        retryCnt++;
                        // Pokud máme klasické hledání Serial portu
                        BTDevice.device = FindBiaDevice();
                        // Pokud jsem díky hledání zjistil nový port, ulož ho
                        if (lastSeenPort != null && BTDevice.device != null)
                        {
                            // Saving the port makes FindBiaDevice try it first after a restart,
                            // since lastSeenPort is loaded from this setting.
                            DBSettings.SetKey("COMPORT", lastSeenPort);
                            retryCnt = 0;
                        }
                    }

                    // Stále nedošlo k nalezení zařízení
                    if (BTDevice.device == null && retryCnt <= 3)
                    {
                        // Window controls may only be touched on the UI thread, so each status
                        // update is queued with BeginInvoke.
                        App.Current.Dispatcher.BeginInvoke(() =>
                        {
                            window.progressBattery.IsIndeterminate = true;
                            window.txtStatus.Text = $"Hledám BodyTest ({retryCnt})...";
                            window.txtBatteryPrc.Text = "";
                            window.imgStatusIconX.Visibility = Visibility.Hidden;
                            window.imgStatusIcon.Visibility = Visibility.Hidden;
                            window.imgStatusIconR.Visibility = Visibility.Visible;
                        });
                    }
                    else if (BTDevice.device == null)
                    {
                        App.Current.Dispatcher.BeginInvoke(() =>
                        {
                            window.progressBattery.IsIndeterminate = false;
                            window.progressBattery.Value = 0;
                            window.txtStatus.Text = "Zařízení nenalezeno";
                            window.txtBatteryPrc.Text = "";
                            window.imgStatusIconX.Visibility = Visibility.Visible;
                            window.imgStatusIcon.Visibility = Visibility.Hidden;
                            window.imgStatusIconR.Visibility = Visibility.Hidden;
                        });
                    }
                    else
                    {
                        // This branch runs whenever a device is held, so the battery percentage
                        // and title are refreshed on every tick.
                        App.Current.Dispatcher.BeginInvoke(() =>
                        {
                            window.progressBattery.IsEnabled = true;
                            window.progressBattery.Value = BTDevice.GetBatteryPrc();
                            window.txtStatus.Text = "Připojeno: " + (BTDevice.device?.PortName ?? "???");
                            window.progressBattery.IsIndeterminate = false;
                            window.txtBatteryPrc.Text = $"{window.progressBattery.Value} %";
                            window.txtBatteryPrc.Visibility = Visibility.Visible;
                            window.imgStatusIconX.Visibility = Visibility.Hidden;
                            window.imgStatusIcon.Visibility = Visibility.Visible;
                            window.imgStatusIconR.Visibility = Visibility.Hidden;
                            window.Title = Globals.GetVersionName() + " " + Check.Version;
                        });
                    }

                    // After a loop or command error, the device is disposed and cleared so the
                    // next tick searches again. An ErrorMessage containing "port is closed" is
                    // logged as a disconnection; any other message is logged in full.
                    if (BTDevice.device != null && BTDevice.Error)
                    {
                        // Disable port
                        BTDevice.device.DisposePort();
                        BTDevice.device = null;

                        // Get error message
                        if (BTDevice.ErrorMessage.Contains("port is closed"))
                        {
                            //Hlaska kdyz kazda Bia baterie je slabá!!
                            Errors.Log("Bodytest zařízení bylo odpojeno, obnovte prosím spojení.", silent: true);
                        }
                        else
                        {
                            Errors.Log("Device error: " + BTDevice.ErrorMessage, silent: true);
                        }
                    }
                    else
                    {
                        // Check battery status (static)
                        if (BTDevice.device != null && BTDevice.CurrentMode == BoardMode.IDLE)
                        {
                            // Switching to SERVICE while GetVoltage talks to the device keeps the
                            // processing loop in its idle branch and exempts the check from the
                            // watchdog below. The finally block restores IDLE even if the call
                            // throws.
                            BTDevice.CurrentMode = BoardMode.SERVICE;
                            try
                            {
                                if (BTDevice.device.IsOpen)
                                {
                                    // A false result from GetVoltage, or a port found closed,
                                    // drops the device.
                                    if (!BTDevice.device.GetVoltage())
                                    {
                                        BTDevice.device.DisposePort();
                                        BTDevice.device = null;
                                    }
                                }
                                else
                                {
                                    BTDevice.device.DisposePort();
                                    BTDevice.device = null;
                                }
                            }
                            finally
                            {
                                BTDevice.CurrentMode = BoardMode.IDLE;
                            }
                        }
                        // No data from device in 1 minute - watchdog, moused out?
                        else if (BTDevice.device != null && BTDevice.CurrentMode != BoardMode.IDLE && BTDevice.CurrentMode != BoardMode.SERVICE && BTDevice.LastData.AddMinutes(1) < DateTime.Now)
                        {
                            // Watchdog: in any mode other than IDLE or SERVICE, LastData older
                            // than one minute drops the device and shows a warning; the mode is
                            // captured first so the message can name it.
                            var mode = BTDevice.CurrentMode;
                            // Disable port
                            BTDevice.device.DisposePort();
                            BTDevice.device = null;

                            string wdogMsg = $"Z přístroje BodyTest nepřišla déle než minutu žádná data (režim {mode}). " +
                                "Spojení bylo ukončeno a program se pokusí připojit znovu.\n\n" +
                                "Pokud právě probíhalo měření, jeho záznam je neúplný — měření zopakujte.";
                            Errors.Log(wdogMsg, silent: false);
                            App.Current?.Dispatcher.BeginInvoke(() => MessageBox.Show(wdogMsg, "Spojení s přístrojem ztraceno", MessageBoxButton.OK, MessageBoxImage.Warning));
                        }
                    }
                }
                catch (Exception ex)
                {
                    Errors.Log(null, ex);
                }
                finally
                {
                    Monitor.Exit(BTDevice.LockObject);
                }
            }
        }

        public static BTSerial FindBiaDevice()
        {
            try
            {
                // Ports are probed in descending name order unless one is forced.
                var ports = forceCOM == null ? SerialPort.GetPortNames().OrderByDescending(bp => bp).ToArray() : new string[] { forceCOM };

                // The last port that answered is swapped to the front, so COM7, COM5, COM3 with
                // COM3 last seen becomes COM3, COM5, COM7.
                if (lastSeenPort != null)
                    for (int i = 0; i < ports.Count(); i++)
                        if (ports[i] == lastSeenPort)
                        {
                            var temp = ports[i];
                            ports[i] = ports[0];
                            ports[0] = temp;
                        }

                foreach (var port in ports)
                {
                    try
                    {
                        logBag?.Enqueue($"Testing {port}...\n");

                        // Each port is opened as a BTSerial and kept only if IsBiaDevice accepts
                        // it. Other ports are closed, and an exception on one port is logged
                        // before the search moves on.
                        var serial = new BTSerial(port, true);

                        if (serial.IsBiaDevice())
                        {
                            logBag?.Enqueue($"Found BIA device at {port}!\n");

                            lastSeenPort = port;

                            try
                            {
                                // Zjistit vyssi verzi prog
                                serial.ReadExisting();
                                // After a match, the reply to "%" read 100 ms later is passed to
                                // Globals.Load. Outside demo mode, "!600" is then sent and its
                                // reply discarded after 500 ms. Failures here are logged, and the
                                // port is still returned.
                                serial.WriteLine("%");
                                Task.Delay(100).Wait();

                                Globals.Load(serial.ReadExisting().Trim());
                                try
                                {
                                    if (!Globals.IsDEMO())
                                    {
                                        serial.ReadExisting();
                                        serial.WriteLine("!600");
                                        Task.Delay(500).Wait();
                                        serial.ReadExisting();
                                    }
                                }
                                catch
                                {
                                }
                            }
                            catch (Exception ex)
                            {
                                logBag?.Enqueue($"No version data: {ex.Message}\n");
                            }
                            return serial;
                        }
                        else
                        {
                            logBag?.Enqueue($"Not Alsarex device at {port}, closing\n");
                            serial.Close();
                        }
                    }
                    catch (Exception ex2)
                    {
                        logBag?.Enqueue($"Unknown error: {ex2.Message}\n");
                    }
                }

                // Null when no port answered or listing the ports failed.
                return null;
            }
            catch (Exception ex)
            {
                logBag?.Enqueue($"Unknown error: {ex.Message}\n");
                return null;
            }
        }
    }
}
