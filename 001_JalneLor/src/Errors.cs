using System.Diagnostics;
using System.IO;
using System.Windows;

namespace JalneLor
{
    internal static class Errors
    {
        private static readonly object FileLock = new object();

        // Writes the message and the exception into errors.log in the program's data folder; print (or not silent)
        // also shows it to the user on the UI thread.
        internal static void Log(string msg = null, Exception ex = null, bool print = false, bool silent = true)
        {
            string text = ex == null ? msg : msg == null ? ex.ToString() : msg + Environment.NewLine + ex;
            Debug.WriteLine(text);
            try
            {
                lock (FileLock)
                {
                    File.AppendAllText(Path.Combine(BTModel.AppDataFolder(), "errors.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {text}{Environment.NewLine}");
                }
            }
            catch (IOException)
            {
            }
            if (print || !silent)
            {
                Show(msg ?? ex?.Message);
            }
        }

        internal static Task LogAsync(string msg = null, Exception ex = null, bool print = false)
        {
            Log(msg, ex, print);
            return Task.CompletedTask;
        }

        private static void Show(string text)
        {
            Application.Current?.Dispatcher.BeginInvoke(() => MessageBox.Show(text, "Chyba", MessageBoxButton.OK, MessageBoxImage.Error));
        }
    }
}
