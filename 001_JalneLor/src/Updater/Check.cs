/*
 * Checks a remote update location for a newer build and, if the user agrees, downloads it,
 * verifies its RSA signature and hands over to it. A background task reads version.txt and sets
 * the static NewVersion flag and a captured signature. A continuation on the caller's
 * synchronization context then asks the user, downloads the executable and checks it against the
 * embedded public key. Only on a match does it write the file to the update folder, start it and
 * exit this process. CheckUpdate therefore needs a caller thread with a synchronization context,
 * such as the WPF UI thread.
 */
using JalneLor.Components;
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace JalneLor.Updater
{
    class Check
    {
        /// <summary>
        /// Base64 of a PKCS#1 RSAPublicKey structure, the format ImportRSAPublicKey expects.
        /// </summary>
        private static string PubK = "MIIBCgKCAQEAnH5DTGGxInfT+PgjAIC48symf5y7qBc+JKUFZNt9brWSkVN10DeaOjYeZe6gF8gQoqwbIqv3KR/y35Yrhns/vchUDHHvx5lAfxca1Rnv38zLnN1xDYn1zqh0gReCHSnMHQlFAwXbjv9Bq1Me5OioVmwuuAD36j3WIzpnmuQ7hzeyfJZZHQ4Y9iCh8ylKk63oPcIDcHu4W7HvIOjDDH0Hxr0fDQWKkosvne/u4tdNWveb+LgRSkDHBBRLaQDyrNlHd4q/y+n2qcnztVtkO88frp/uBjkvHETk0Ciu4O+WD/CmdMxNKJTC0AJwb04gUrtlymuLyoxaepx90+HNR1v9RQIDAQAB";
        public static readonly string Version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version!.ToString();
        private static readonly HttpClient httpClient = new HttpClient();
        private static readonly string appFolder = BTModel.AppDataFolder();
        /// <summary>
        /// Written by the background check and read by the continuation; a check that fails before
        /// the comparison leaves it at its previous value.
        /// </summary>
        public static bool NewVersion = false;
        /// <summary>
        /// Falls back to the default when the UPDATE_URL setting is null; file names are appended
        /// directly, so the value needs a trailing slash.
        /// </summary>
        private static string UpdateUrl => Model.DBSettings.GetKey("UPDATE_URL") ?? "https://updates.example/updates/";

        internal static void CheckUpdate()
        {
            RSA rsa = RSA.Create();
            byte[] pk = Convert.FromBase64String(PubK);
            rsa.ImportRSAPublicKey(pk, out _);

            // Filled by the background task and read in the continuation, which only runs after
            // that task ends.
            byte[] signature = null!;

            Directory.CreateDirectory(appFolder);
            string updateFolder = Path.Combine(appFolder, "update");
            Directory.CreateDirectory(updateFolder);
            string updateApp = Path.Combine(updateFolder, "bodytest.exe");



            // Asks caches along the way not to serve a stale version.txt or executable.
            httpClient.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue()
            {
                NoCache = true,
            };
            httpClient.Timeout = TimeSpan.FromMinutes(5);

            Dialogs.Show(new Updating());
            Task.Run(() =>
            {
                try
                {
                    Version versionApp = new(Version);
                    // version.txt is expected to hold "<version> <base64 signature>" separated by
                    // one space; a missing second part throws before NewVersion is set.
                    string[] setup = httpClient.GetStringAsync(UpdateUrl + "version.txt").GetAwaiter().GetResult().Split(' ');
                    Version versionUpdate = new(setup[0]);
                    signature = Convert.FromBase64String(setup[1]);

                    if (versionUpdate > versionApp)
                    {
                        NewVersion = true;
                    }
                    else
                    {
                        NewVersion = false;
                    }
                }
                catch { }
            }).ContinueWith(async task =>
                {
                    // Runs on the context captured by FromCurrentSynchronizationContext, so
                    // MessageBox and Mouse are used on the thread that called CheckUpdate.
                    if (NewVersion)
                    {
                        if (MessageBox.Show("K dispozici je nová verze aplikace. Aktualizovat nyní?", "Aktualizace", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                        {
                            Mouse.OverrideCursor = Cursors.Wait;
                            await System.Windows.Threading.Dispatcher.CurrentDispatcher.InvokeAsync(() =>
                            {
                                Dialogs.Show(new Updating());
                            });

                            try
                            {
                                byte[] update = await httpClient.GetByteArrayAsync(UpdateUrl + "bodytest.exe");

                                // Checks a PKCS#1 v1.5 signature over the SHA-256 of the whole
                                // downloaded file; only a file signed with the matching private
                                // key is saved and run.
                                if (rsa.VerifyData(update, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                                {
                                    File.WriteAllBytes(updateApp, update);
                                    new Process()
                                    {
                                        StartInfo = new ProcessStartInfo(updateApp)
                                        {
                                            UseShellExecute = true
                                        }
                                    }.Start();
                                    Environment.Exit(0);
                                }
                                else
                                {
                                    MessageBox.Show("Chyba aktualizace!", "Chyba", MessageBoxButton.OK, MessageBoxImage.Error);
                                }
                            }
                            catch (Exception ex)
                            {
                                MessageBox.Show(ex.Message, "Chyba", MessageBoxButton.OK, MessageBoxImage.Error);
                            }
                            finally
                            {
                                // Reached after a bad signature or a download error, restoring the
                                // cursor and closing the progress dialog.
                                Mouse.OverrideCursor = null;
                                Dialogs.Clear();
                            }
                        }
                    }
                }, TaskScheduler.FromCurrentSynchronizationContext());
            // Runs as soon as the check is scheduled, not when it finishes, so the first progress
            // dialog closes at once.
            Dialogs.Clear();
        }
    }
}
