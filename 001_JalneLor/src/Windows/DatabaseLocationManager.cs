using System.IO;
using System.Text.Json;

namespace JalneLor.Windows
{
    // Where the local SQLite database lives; the configuration is kept beside the program's data, outside the database.
    internal static class DatabaseLocationManager
    {
        internal class DbConfig
        {
            public string DatabaseLocation { get; set; }
            public DateTime LastBackupDate { get; set; }
            public bool IsCustomLocation { get; set; }
            public string? PendingDatabaseMove { get; set; }
        }

        private static string ConfigFile => Path.Combine(BTModel.AppDataFolder(), "dbconfig.json");

        internal static DbConfig GetConfiguration()
        {
            if (File.Exists(ConfigFile))
                return JsonSerializer.Deserialize<DbConfig>(File.ReadAllText(ConfigFile));
            return new DbConfig { DatabaseLocation = GetProgramDataPath() };
        }

        internal static void SaveConfiguration(DbConfig config)
        {
            File.WriteAllText(ConfigFile, JsonSerializer.Serialize(config));
        }

        internal static string GetProgramDataPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "JalneLor", "bt.db");
        }

        // the local file unless a network database is switched on (NPBTCNNEN) with a code (NPBTCNN)
        internal static bool IsSqliteActive() => DB.GetNetworkCode() == null;

        // carries out a move chosen in the settings, before the database is first opened
        internal static void ApplyPendingMove()
        {
            var config = GetConfiguration();
            if (string.IsNullOrEmpty(config.PendingDatabaseMove))
                return;
            Directory.CreateDirectory(Path.GetDirectoryName(config.PendingDatabaseMove));
            if (File.Exists(config.DatabaseLocation))
                File.Move(config.DatabaseLocation, config.PendingDatabaseMove, true);
            config.DatabaseLocation = config.PendingDatabaseMove;
            config.PendingDatabaseMove = null;
            SaveConfiguration(config);
        }
    }
}
