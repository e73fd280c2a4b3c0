// Stands in for the maker's web services, which can't be reached here: the result upload behind the BIA QR link
// (POST /results/upload, setting RESULTS_URL), the combined-report link server (POST /reports, GET /reports/{id},
// setting ND2_URL) and the updater's files (GET /updates/{file} from a folder, setting UPDATE_URL).
// What is posted is kept in memory while the server runs.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace AlsarexServer
{
    public sealed class Server : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string updateFolder;
        private readonly ConcurrentDictionary<int, string> results = new();
        private readonly ConcurrentDictionary<string, string> reports = new(StringComparer.OrdinalIgnoreCase);
        private int lastResultId;

        public string BaseUrl { get; }

        /// <summary>Listens on 127.0.0.1:port (0 = a free port); update files come from updateFolder.</summary>
        public Server(int port = 0, string updateFolder = null)
        {
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            this.updateFolder = updateFolder;
            BaseUrl = $"http://127.0.0.1:{port}/";
            listener.Prefixes.Add(BaseUrl);
            listener.Start();
            _ = Task.Run(ServeAsync);
        }

        // AlsarexServer [port (5080)] [folder with version.txt and bodytest.exe]
        public static void Main(string[] args)
        {
            using var server = new Server(args.Length > 0 ? int.Parse(args[0]) : 5080, args.Length > 1 ? args[1] : null);
            Console.WriteLine($"RESULTS_URL={server.BaseUrl}results/upload");
            Console.WriteLine($"ND2_URL={server.BaseUrl}");
            Console.WriteLine($"UPDATE_URL={server.BaseUrl}updates/");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Dispose() => listener.Close();

        private async Task ServeAsync()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                _ = Task.Run(() => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            string path = request.Url.AbsolutePath;
            string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
            var (status, content, type) = (request.HttpMethod, path) switch
            {
                ("POST", "/results/upload") => UploadResults(body),
                ("POST", "/reports") => StoreReport(body),
                ("GET", _) when path.StartsWith("/reports/") => GetReport(path.Substring("/reports/".Length)),
                ("GET", _) when path.StartsWith("/updates/") => UpdateFile(path.Substring("/updates/".Length)),
                _ => Text(404, "not found"),
            };
            context.Response.StatusCode = status;
            context.Response.ContentType = type;
            context.Response.OutputStream.Write(content);
            context.Response.Close();
        }

        // BTServer.Upload posts the encrypted results; the answer is the new id as text.
        private (int, byte[], string) UploadResults(string body)
        {
            if (Property(body, "results") == null)
                return Text(400, "results missing");
            int id = Interlocked.Increment(ref lastResultId);
            results[id] = body;
            return Text(200, id.ToString());
        }

        // Nd2Share posts the report data; the answer is its link, the same for the same reportId.
        private (int, byte[], string) StoreReport(string body)
        {
            string id = Property(body, "reportId");
            if (string.IsNullOrWhiteSpace(id))
                return Text(400, "reportId missing");
            reports[id] = body;
            return Text(200, BaseUrl + "reports/" + Uri.EscapeDataString(id));
        }

        private (int, byte[], string) GetReport(string id)
        {
            return reports.TryGetValue(Uri.UnescapeDataString(id), out string json)
                ? (200, Encoding.UTF8.GetBytes(json), "application/json")
                : Text(404, "not found");
        }

        // version.txt ("version base64-signature") and bodytest.exe, as they lie in the folder
        private (int, byte[], string) UpdateFile(string name)
        {
            string file = updateFolder == null ? null : Path.Combine(updateFolder, Path.GetFileName(name));
            return file != null && File.Exists(file)
                ? (200, File.ReadAllBytes(file), "application/octet-stream")
                : Text(404, "not found");
        }

        private static (int, byte[], string) Text(int status, string text) => (status, Encoding.UTF8.GetBytes(text), "text/plain; charset=utf-8");

        private static string Property(string json, string name)
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                foreach (var p in doc.RootElement.EnumerateObject())
                {
                    if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
                        return p.Value.ToString();
                }
            }
            catch (Exception)
            {
            }
            return null;
        }
    }
}
