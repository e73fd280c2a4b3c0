using System.Diagnostics;
using System.IO;

namespace JalneLor
{
    internal static class BTFiles
    {
        // opens <program folder>\folder\file with the shell
        internal static void Open(string folder, string file)
        {
            try
            {
                Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, folder, file)) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Errors.Log("Soubor nelze otevřít: " + file, ex, true);
            }
        }

        // reads a file that another process (the database) may hold open
        internal static byte[] ReadFileWithSharing(string path)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        }
    }
}
