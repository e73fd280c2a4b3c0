using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using Azure;
using Azure.Storage.Queues;
using Microsoft.EntityFrameworkCore;
using JalneLor.Export;

namespace JalneLor.Sharing
{
    // Sharing between workplaces with the same share code (Settings: SHAREKEY, SHAREMODE "receiver"/"sender").
    // A shared client or visit is a blob "<hmac>/<id>.btsm" (DataBlobs); the share group's queue, named <hmac>,
    // tells the receivers "C:<id>", "S:<id>" or "M:<encrypted text>". Only receivers take messages off the queue,
    // so a sender never consumes what is meant for them; receivers of one group share its queue (each message goes
    // to one of them), and every shared item stays listed for "Import ze sdílení".
    internal static class BTShareAzure
    {
        private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(5);
        private static CancellationTokenSource stop;
        private static Task receiving;

        internal static ShareMode ShareMode { get; private set; }

        // the share group's name, derived from the code (HMAC-SHA256, 40 hex digits): the code never leaves the computer
        internal static string hmac;

        internal static string encriptionKeyTxt;

        internal static bool IsEnabled => !string.IsNullOrEmpty(encriptionKeyTxt);

        internal static async Task InitSharing(Func<string, Task> handler)
        {
            await CloseConnection();
            encriptionKeyTxt = LocalKey("SHAREKEY");
            ShareMode = LocalKey("SHAREMODE") == "receiver" ? ShareMode.Receiver : ShareMode.Sender;
            hmac = null;
            if (!IsEnabled)
                return;
            hmac = Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(encriptionKeyTxt), Encoding.UTF8.GetBytes("BodyTest"))).ToLowerInvariant()[..40];
            var queue = await QueueAsync();
            if (ShareMode == ShareMode.Sender)
                return;
            stop = new CancellationTokenSource();
            var token = stop.Token;
            receiving = Task.Run(() => ReceiveAsync(queue, handler, token));
        }

        internal static async Task CloseConnection()
        {
            if (stop == null)
                return;
            stop.Cancel();
            await receiving;
            stop = null;
            receiving = null;
        }

        internal static async Task SendClient(Client client)
        {
            using var db = DB.GetModel();
            var data = await db.Clients.AsNoTracking()
                .Include(x => x.Sessions).ThenInclude(x => x.HRPs)
                .Include(x => x.Sessions).ThenInclude(x => x.BIAs)
                .FirstAsync(x => x.Id == client.Id);
            await SendAsync("C:", data);
        }

        internal static async Task SendSession(Session session)
        {
            using var db = DB.GetModel();
            var data = await db.Sessions.AsNoTracking().Include(x => x.Client).Include(x => x.HRPs).Include(x => x.BIAs).FirstAsync(x => x.Id == session.Id);
            data.Client.Sessions = new List<Session> { data };
            await SendAsync("S:", data.Client);
        }

        internal static async Task SendMessage(string text)
        {
            await (await QueueAsync()).SendMessageAsync("M:" + DataBlobs.EncodeBlob(text, encriptionKeyTxt));
        }

        // the shared sessions and measurements get the item's id as their fingerprint
        internal static async Task Import(BTSharedMessage data, string id)
        {
            await Database.Import(data.ClientData, id);
        }

        private static async Task SendAsync(string kind, Client client)
        {
            foreach (var session in client.Sessions)
            {
                session.Client = null;
                foreach (var hrp in session.HRPs)
                    hrp.Session = null;
                foreach (var bia in session.BIAs)
                    bia.Session = null;
            }
            string id = Guid.NewGuid().ToString("N");
            await DataBlobs.UploadBlob($"{hmac}/{id}.btsm", new BTSharedMessage { ClientData = new List<Client> { client } }, encriptionKeyTxt);
            await (await QueueAsync()).SendMessageAsync(kind + id);
        }

        // each message is taken off the queue before the handler asks the user: if he says no, the item can still
        // be imported from the list
        private static async Task ReceiveAsync(QueueClient queue, Func<string, Task> handler, CancellationToken token)
        {
            try
            {
                while (true)
                {
                    try
                    {
                        foreach (var message in (await queue.ReceiveMessagesAsync(32, null, token)).Value)
                        {
                            await queue.DeleteMessageAsync(message.MessageId, message.PopReceipt, token);
                            await handler(message.MessageText);
                        }
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        Errors.Log(null, ex);
                    }
                    await Task.Delay(PollInterval, token);
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        private static async Task<QueueClient> QueueAsync()
        {
            // one retry: the receiving loop polls again anyway, and an offline start is told without a long wait
            var queue = new QueueClient(DataBlobs.ConnectionString, hmac, new QueueClientOptions { Retry = { MaxRetries = 1 } });
            try
            {
                await queue.CreateIfNotExistsAsync();
            }
            catch (AggregateException ex) when (ex.InnerExceptions.All(x => x is RequestFailedException { Status: 0 }))
            {
                throw new HttpRequestException("Služba sdílení není dostupná.", ex);
            }
            return queue;
        }

        // the share code and mode are the workplace's own: the Settings window keeps them in the local database
        private static string LocalKey(string key)
        {
            using var db = DB.GetLocalModel();
            return db.Settings.FirstOrDefault(x => x.Key == key)?.Value;
        }
    }
}
