using System.IO;
using JalneLor.Windows;

namespace JalneLor
{
    // The program's data folder and the local database backup (BTModel.cs holds MainWindow's code-behind).
    internal static class BTModel
    {
        internal static string AppDataFolder()
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JalneLor");
            Directory.CreateDirectory(folder);
            return folder;
        }

        // the copy of the local database that the online backup uploads
        // developer mode (MainWindow's hidden tools, the device test's new reference): key.txt in the data folder holds the key
        internal static bool IsDeveloper()
        {
            string key = Path.Combine(AppDataFolder(), "key.txt");
            return File.Exists(key) && File.ReadAllText(key) == "a644dd47-8b7b-45b5-8ada-02e4a99e668b";
        }

        internal static string GetBackupDBLocation() => Path.Combine(AppDataFolder(), "backup", "bt.db");

        // copies the local database aside once a day
        internal static void Backup()
        {
            var config = DatabaseLocationManager.GetConfiguration();
            if (!DatabaseLocationManager.IsSqliteActive() || !File.Exists(config.DatabaseLocation) || config.LastBackupDate > DateTime.Now.AddDays(-1))
                return;
            Directory.CreateDirectory(Path.GetDirectoryName(GetBackupDBLocation()));
            File.WriteAllBytes(GetBackupDBLocation(), BTFiles.ReadFileWithSharing(config.DatabaseLocation));
            config.LastBackupDate = DateTime.Now;
            DatabaseLocationManager.SaveConfiguration(config);
        }
    }
}
