using System.IO;
using System.Reflection;
using JalneLor.Crypto;
using JalneLor.Model;
using JalneLor.Windows;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace JalneLor.Tests
{
    // The program keeps its data under the user's AppData: the tests give it a folder of their own,
    // and each test a fresh local database in it.
    internal static class TestDb
    {
        internal static readonly string Root = Path.Combine(Path.GetTempPath(), "jalnelor-tests-" + Environment.ProcessId);

        static TestDb()
        {
            Directory.CreateDirectory(Path.Combine(Root, "config"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
            Environment.SetEnvironmentVariable("HOME", Root);
        }

        internal static string Fresh()
        {
            Environment.SetEnvironmentVariable("NPBTCNNEN", null);
            Environment.SetEnvironmentVariable("NPBTCNN", null);
            SecureData.DataSK = null;
            string file = Path.Combine(Root, Guid.NewGuid().ToString("N"), "bt.db");
            DatabaseLocationManager.SaveConfiguration(new DatabaseLocationManager.DbConfig { DatabaseLocation = file });
            return file;
        }

        // what MainWindow does when the user picks a client and a visit
        internal static void Select(Client client, Session session)
        {
            typeof(Sessions).GetField("client", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, client);
            Sessions.Session = session;
        }

        internal static async Task<Client> AddClientAsync(string identifier, Pohlavi pohlavi = Pohlavi.Muz, int year = 1985, string group = "A")
        {
            await Clients.AddAsync(identifier, group, "poznámka", pohlavi, new DateTime(year, 1, 1));
            return (await Clients.LoadAsync()).Single(x => x.PrivateData.Identifier == identifier);
        }

        internal static async Task<Session> AddVisitAsync(Client client, float height = 180, float weight = 80)
        {
            Select(client, null);
            await Sessions.AddAsync();
            using (var db = DB.GetModel())
            {
                var session = db.Sessions.Where(x => x.ClientId == client.Id).OrderByDescending(x => x.Id).First();
                session.Vyska = height;
                session.Hmotnost = weight;
                db.SaveChanges();
                Select(client, session);
                return session;
            }
        }
    }
}
