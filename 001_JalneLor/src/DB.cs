using System.IO;
using Microsoft.EntityFrameworkCore;
using JalneLor.Crypto;
using JalneLor.Windows;

namespace JalneLor
{
    // The program's database: the local SQLite file bt.db, or a network database when NPBTCNNEN is true and
    // NPBTCNN holds its code. The schema is created when missing (there are no migrations).
    internal static class DB
    {
        private static readonly HashSet<string> Created = new HashSet<string>();

        internal static BTModelBase GetModel()
        {
            var code = GetNetworkCode();
            if (code == null)
                return GetLocalModel();
            return Open(new NetworkModel(code.Value.type, code.Value.connection), code.Value.connection);
        }

        internal static BTModelBase GetLocalModel()
        {
            string file = DatabaseLocationManager.GetConfiguration().DatabaseLocation;
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            return Open(new LocalModel(file), file);
        }

        // the network code: "<SITType>:<connection string>", e.g. "POSTGRE:Host=db;Database=bt;Username=bt;Password=…"
        internal static (SITType type, string connection)? GetNetworkCode()
        {
            if (!bool.TryParse(Environment.GetEnvironmentVariable("NPBTCNNEN"), out bool enabled) || !enabled)
                return null;
            string code = Environment.GetEnvironmentVariable("NPBTCNN") ?? "";
            int colon = code.IndexOf(':');
            if (colon < 0 || !Enum.TryParse(code[..colon].Trim(), true, out SITType type) || !Enum.IsDefined(type))
                return null;
            return (type, code[(colon + 1)..].Trim());
        }

        private static BTModelBase Open(BTModelBase model, string key)
        {
            lock (Created)
            {
                if (!Created.Contains(key))
                {
                    model.Database.EnsureCreated();
                    Created.Add(key);
                }
            }
            return model;
        }

        private class LocalModel : BTModelBase
        {
            private readonly string file;

            internal LocalModel(string file)
            {
                this.file = file;
            }

            protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder) => optionsBuilder.UseSqlite($"Data Source={file};Pooling=False");
        }

        private class NetworkModel : BTModelBase
        {
            private readonly SITType type;
            private readonly string connection;

            internal NetworkModel(SITType type, string connection)
            {
                this.type = type;
                this.connection = connection;
            }

            protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
            {
                if (type == SITType.MSSQL)
                    optionsBuilder.UseSqlServer(connection);
                else
                    optionsBuilder.UseNpgsql(connection);
            }

            // the program's times are local: PostgreSQL keeps them without a time zone
            protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
            {
                if (type == SITType.POSTGRE)
                {
                    configurationBuilder.Properties<DateTime>().HaveColumnType("timestamp without time zone");
                    configurationBuilder.Properties<DateTime?>().HaveColumnType("timestamp without time zone");
                }
            }
        }
    }
}
