using System.IO;
using Microsoft.EntityFrameworkCore;
using JalneLor.Crypto;
using JalneLor.Export;
using JalneLor.Model;
using JalneLor.Windows;
using Xunit;

namespace JalneLor.Tests
{
    public class DataLayerTests
    {
        [Fact]
        public async Task ClientsAndVisitsAreKeptEncryptedAndClientsSoftDeletedAndSearched()
        {
            string file = TestDb.Fresh();
            var anna = await TestDb.AddClientAsync("Anna Nováková", Pohlavi.Zena, 1990, "Sport");
            await TestDb.AddClientAsync("Petr Svoboda", Pohlavi.Muz, 1975, "Klinika");
            var visit = await TestDb.AddVisitAsync(anna);

            using (var db = DB.GetModel())
            {
                var stored = db.Clients.Single(x => x.Id == anna.Id);
                Assert.DoesNotContain("Anna", System.Text.Encoding.UTF8.GetString(stored.Private));
                Assert.Equal("Anna Nováková", stored.PrivateData.Identifier);
                Assert.Equal(1990, stored.PrivateData.Narozen.Value.Year);
                Assert.Single(db.Sessions.Where(x => x.ClientId == anna.Id));
            }

            Assert.Equal(new[] { "Anna Nováková" }, Clients.Search("Sport", null).Select(x => x.ToString()));
            Assert.Equal(new[] { "Petr Svoboda" }, Clients.Search(null, "svob").Select(x => x.ToString()));
            Assert.Empty(Clients.Search("Sport", "svob"));

            await Clients.Update(anna, "Anna Malá", "Sport", "", Pohlavi.Zena, new DateTime(1990, 1, 1));
            await Clients.Delete((await Clients.LoadAsync()).Single(x => x.ToString() == "Petr Svoboda").Id);
            Assert.Equal(new[] { "Anna Malá" }, (await Clients.LoadAsync()).Select(x => x.ToString()));
            using (var db = DB.GetModel())
            {
                Assert.Equal(2, db.Clients.IgnoreQueryFilters().Count());
            }
        }

        [Fact]
        public async Task PrivateClientsNeedThePassword()
        {
            TestDb.Fresh();
            var (salt, hash) = SecureData.GenerateKeys("tajne-heslo");
            await TestDb.AddClientAsync("Soukromý");

            SecureData.DataSK = null;
            Assert.Empty(await Clients.LoadAsync());
            using (var db = DB.GetModel())
            {
                var stored = db.Clients.Single();
                Assert.True(stored.IsPP);
                Assert.ThrowsAny<Exception>(() => stored.PrivateData);
            }

            Assert.NotEqual(hash, SecureData.VerifyPassword("spatne-heslo", salt));
            using (var db = DB.GetModel())
            {
                Assert.ThrowsAny<Exception>(() => db.Clients.Single().PrivateData);
            }

            Assert.Equal(hash, SecureData.VerifyPassword("tajne-heslo", salt));
            Assert.Equal("Soukromý", (await Clients.LoadAsync()).Single().ToString());
        }

        [Fact]
        public async Task ExportAndImportCarryClientsVisitsAndMeasurements()
        {
            TestDb.Fresh();
            var client = await TestDb.AddClientAsync("Export");
            var visit = await TestDb.AddVisitAsync(client);
            using (var db = DB.GetModel())
            {
                var bia = new BIAMeasurement { SessionId = visit.Id, Time = DateTime.Now.RoundToMilliseconds(), Type = BIAType.Segmental };
                bia.SetResults(new Device.BIADataResults { ECW = 17, ICW = 26, Weight = 80, HeightCm = 180 });
                db.BIAMeasurements.Add(bia);
                var hrp = new HRPMeasurement { SessionId = visit.Id, Time = DateTime.Now.AddSeconds(1).RoundToMilliseconds(), Type = HRPType.HRV };
                hrp.SetData(new Device.BTRawData { DataECG = new List<short> { 1, 2, 3 } });
                db.HRPMeasurements.Add(hrp);
                db.SaveChanges();
            }
            string file = Path.Combine(TestDb.Root, Guid.NewGuid() + ".npb");
            await Database.ExportAll(file);

            TestDb.Fresh();
            await Database.Import(file);
            await Database.Import(file);

            using (var db = DB.GetModel())
            {
                var imported = db.Clients.Include(x => x.Sessions).ThenInclude(x => x.BIAs).Include(x => x.Sessions).ThenInclude(x => x.HRPs).Single();
                Assert.Equal("Export", imported.PrivateData.Identifier);
                var session = Assert.Single(imported.Sessions);
                Assert.Equal(visit.Date, session.Date);
                Assert.Equal(180, session.Vyska);
                Assert.Equal(43, Assert.Single(session.BIAs).GetBiaResults().TBW);
                Assert.Equal(new short[] { 1, 2, 3 }, Assert.Single(session.HRPs).GetData<Device.BTRawData>().DataECG);
            }
        }

        [Fact]
        public async Task PendingMoveIsCarriedOutAndTheDataIsThere()
        {
            string old = TestDb.Fresh();
            await TestDb.AddClientAsync("Stěhovaný");
            var config = DatabaseLocationManager.GetConfiguration();
            string target = Path.Combine(TestDb.Root, Guid.NewGuid().ToString("N"), "bt.db");
            config.PendingDatabaseMove = target;
            DatabaseLocationManager.SaveConfiguration(config);

            // the program ends and starts again: App carries out the move before the database is opened
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            DatabaseLocationManager.ApplyPendingMove();

            Assert.False(File.Exists(old));
            Assert.Equal(target, DatabaseLocationManager.GetConfiguration().DatabaseLocation);
            Assert.Null(DatabaseLocationManager.GetConfiguration().PendingDatabaseMove);
            Assert.Equal("Stěhovaný", (await Clients.LoadAsync()).Single().ToString());
        }

        [Fact]
        public void SettingsKeysAndBlobsAreStored()
        {
            TestDb.Fresh();
            Assert.Null(DBSettings.GetKey("PNAME"));
            DBSettings.SetKey("PNAME", "Ordinace");
            DBSettings.SetKey("PNAME", "Poradna");
            DBSettings.SetBlob("LOGO", new byte[] { 1, 2, 3 });
            Assert.Equal("Poradna", DBSettings.GetKey("PNAME"));
            Assert.Equal(new byte[] { 1, 2, 3 }, DBSettings.GetBlob("LOGO"));
        }

        [Fact]
        public async Task NetworkDatabaseCodeOpensPostgreSql()
        {
            TestDb.Fresh();
            DBSettings.SetKey("PNAME", "Pracoviště");
            string database = "bt_test_" + Guid.NewGuid().ToString("N")[..8];
            string connection = (Environment.GetEnvironmentVariable("BT_TEST_POSTGRES") ?? "Host=127.0.0.1;Username=bodytest;Password=bodytest") + ";Database=" + database;
            Environment.SetEnvironmentVariable("NPBTCNN", "POSTGRE:" + connection);
            Environment.SetEnvironmentVariable("NPBTCNNEN", "True");
            try
            {
                Assert.False(DatabaseLocationManager.IsSqliteActive());
                await TestDb.AddClientAsync("V síti");
                using (var db = DB.GetModel())
                {
                    Assert.Equal("Npgsql.EntityFrameworkCore.PostgreSQL", db.Database.ProviderName);
                    Assert.Equal("V síti", db.Clients.Single().PrivateData.Identifier);
                }
                Assert.Empty(DB.GetLocalModel().Clients);
                // the settings belong to the workplace: read from the local database, where the Settings window writes them
                Assert.Equal("Pracoviště", DBSettings.GetKey("PNAME"));
            }
            finally
            {
                using (var db = DB.GetModel())
                {
                    db.Database.EnsureDeleted();
                }
                Environment.SetEnvironmentVariable("NPBTCNNEN", null);
            }
        }
    }
}
