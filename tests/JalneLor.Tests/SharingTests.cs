using System.Net.Http;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using JalneLor.Crypto;
using JalneLor.Model;
using JalneLor.Sharing;
using JalneLor.Windows;
using Xunit;

namespace JalneLor.Tests
{
    // Sharing and the online backup, against the storage in the SHARE_STORAGE setting's default: azurite on 127.0.0.1.
    public class SharingTests
    {
        private static string NewCode() => Base32.Encode(RandomNumberGenerator.GetBytes(16), false);

        // each workplace has its own database, with its share code and mode in it
        private static string Workplace(string code, string mode)
        {
            string file = TestDb.Fresh();
            DBSettings.SetKey("SHAREKEY", code);
            DBSettings.SetKey("SHAREMODE", mode);
            return file;
        }

        private static void Use(string file) => DatabaseLocationManager.SaveConfiguration(new DatabaseLocationManager.DbConfig { DatabaseLocation = file });

        [Fact]
        public async Task ReceiverOfTheSameCodeImportsTheSharedVisitClientAndMessage()
        {
            string code = NewCode();
            string receiver = Workplace(code, "receiver");
            string stranger = Workplace(NewCode(), "receiver");
            Workplace(code, "sender");
            var client = await TestDb.AddClientAsync("Sdílený", Pohlavi.Zena, 1980);
            var first = await TestDb.AddVisitAsync(client, 170, 60);
            var second = await TestDb.AddVisitAsync(client, 170, 61);
            using (var db = DB.GetModel())
            {
                var bia = new BIAMeasurement { SessionId = first.Id, Time = DateTime.Now.RoundToMilliseconds(), Type = BIAType.Segmental };
                bia.SetResults(new Device.BIADataResults { ECW = 14, ICW = 20, Weight = 60, HeightCm = 170 });
                db.BIAMeasurements.Add(bia);
                var hrp = new HRPMeasurement { SessionId = first.Id, Time = DateTime.Now.AddSeconds(1).RoundToMilliseconds(), Type = HRPType.HRV };
                hrp.SetData(new Device.BTRawData { DataECG = new List<short> { 4, 5, 6 } });
                db.HRPMeasurements.Add(hrp);
                db.SaveChanges();
            }

            await BTShareAzure.InitSharing(message => Task.CompletedTask);
            Assert.Equal(ShareMode.Sender, BTShareAzure.ShareMode);
            await BTShareAzure.SendSession(first);
            await BTShareAzure.SendClient(client);
            await BTShareAzure.SendMessage("Posílám klientku Sdílený.");
            // a sender starting again takes nothing off the queue: the receiver below gets all three
            await BTShareAzure.InitSharing(message => Task.CompletedTask);
            await Task.Delay(1000);
            await BTShareAzure.CloseConnection();

            Use(stranger);
            var seenByStranger = new List<string>();
            await BTShareAzure.InitSharing(message =>
            {
                seenByStranger.Add(message);
                return Task.CompletedTask;
            });
            await Task.Delay(1000);
            await BTShareAzure.CloseConnection();
            Assert.Empty(seenByStranger);
            Assert.Empty(await DataBlobs.ListBlobs(BTShareAzure.hmac + "/"));

            Use(receiver);
            var received = new List<string>();
            int visitsInSharedVisit = 0;
            string text = null;
            var done = new TaskCompletionSource();
            await BTShareAzure.InitSharing(async message =>
            {
                received.Add(message);
                string id = message[2..];
                if (message.StartsWith("M:"))
                {
                    text = await DataBlobs.DecodeBlob(id, BTShareAzure.encriptionKeyTxt);
                }
                else
                {
                    var data = await DataBlobs.DownloadBlob<BTSharedMessage>(BTShareAzure.hmac + "/" + id + ".btsm", BTShareAzure.encriptionKeyTxt);
                    if (message.StartsWith("S:"))
                        visitsInSharedVisit = data.ClientData.Single().Sessions.Count;
                    await BTShareAzure.Import(data, id);
                }
                if (received.Count == 3)
                    done.SetResult();
            });
            await done.Task.WaitAsync(TimeSpan.FromSeconds(30));
            await BTShareAzure.CloseConnection();

            Assert.Equal(new[] { "S:", "C:", "M:" }, received.Select(x => x[..2]));
            Assert.Equal(1, visitsInSharedVisit);
            Assert.Equal("Posílám klientku Sdílený.", text);
            Assert.DoesNotContain("klientku", received[2]);
            Assert.Equal(2, (await DataBlobs.ListBlobs(BTShareAzure.hmac + "/")).Count);
            using (var db = DB.GetModel())
            {
                var imported = db.Clients.Include(x => x.Sessions).ThenInclude(x => x.BIAs).Include(x => x.Sessions).ThenInclude(x => x.HRPs).Single();
                Assert.Equal("Sdílený", imported.PrivateData.Identifier);
                Assert.Equal(new[] { first.Date, second.Date }, imported.Sessions.OrderBy(x => x.Date).Select(x => x.Date));
                var visit = imported.Sessions.Single(x => x.Date == first.Date);
                Assert.Equal(34, Assert.Single(visit.BIAs).GetBiaResults().TBW);
                Assert.Equal(new short[] { 4, 5, 6 }, Assert.Single(visit.HRPs).GetData<Device.BTRawData>().DataECG);
                Assert.Equal(61, imported.Sessions.Single(x => x.Date == second.Date).Hmotnost);
            }
        }

        [Fact]
        public async Task OnlineBackupHoldsTheDataAndComesBackOnlyWithTheShareCode()
        {
            string file = Workplace(NewCode(), "sender");
            await TestDb.AddClientAsync("Zálohovaný");
            BTModel.Backup();
            await BTShareAzure.InitSharing(message => Task.CompletedTask);
            byte[] content = BTFiles.ReadFileWithSharing(BTModel.GetBackupDBLocation());
            string path = $"{BTShareAzure.hmac}/{Environment.MachineName}/{Environment.UserName}.bak";

            await DataBlobs.UploadBlobBackup(path, content, BTShareAzure.encriptionKeyTxt);

            Assert.Equal(content, await DataBlobs.DownloadAsync("backup", path, BTShareAzure.encriptionKeyTxt));
            await Assert.ThrowsAnyAsync<CryptographicException>(() => DataBlobs.DownloadAsync("backup", path, NewCode()));

            // the copy holds the data on its own, without the live database's other files
            string copy = Path.Combine(TestDb.Root, Guid.NewGuid().ToString("N") + ".db");
            File.WriteAllBytes(copy, content);
            using (var db = new SqliteConnection($"Data Source={copy};Pooling=False"))
            {
                db.Open();
                using var query = db.CreateCommand();
                query.CommandText = "SELECT COUNT(*) FROM Clients";
                Assert.Equal(1L, query.ExecuteScalar());
            }
        }

        [Fact]
        public async Task SharingIsOffWithoutACodeAndUnreachableStorageIsReportedAsOffline()
        {
            TestDb.Fresh();
            DBSettings.SetKey("SHARE_STORAGE", "DefaultEndpointsProtocol=http;AccountName=devstoreaccount1;AccountKey=Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==;BlobEndpoint=http://127.0.0.1:9/devstoreaccount1;QueueEndpoint=http://127.0.0.1:9/devstoreaccount1");
            await BTShareAzure.InitSharing(message => Task.CompletedTask);
            Assert.False(BTShareAzure.IsEnabled);

            DBSettings.SetKey("SHAREKEY", NewCode());
            await Assert.ThrowsAsync<HttpRequestException>(() => BTShareAzure.InitSharing(message => Task.CompletedTask));
        }
    }
}
