using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace TallyConnector.Core
{
    /// <summary>
    /// Keeps one instance per PC: listens on 127.0.0.1 at the first free port of a few, answers a
    /// ping, and lets a second start (or the installer) show or quit the running one.
    /// </summary>
    public sealed class LocalServer : IDisposable
    {
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
        private static readonly string Hello = "Tally Connector " + Meta.Version;
        private readonly TcpListener _listener;

        public int Port { get; }
        public event Action OnShow;
        public event Action OnQuit;

        private LocalServer(TcpListener listener)
        {
            _listener = listener;
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            _ = AcceptAsync();
        }

        /// <summary>Listens at the first port no other program holds.</summary>
        public static LocalServer Start(int[] ports)
        {
            foreach (var port in ports)
            {
                var listener = new TcpListener(IPAddress.Loopback, port) { ExclusiveAddressUse = true };
                try { listener.Start(); }
                catch (SocketException) { continue; }
                return new LocalServer(listener);
            }
            throw new InvalidOperationException("Ports " + string.Join(", ", ports) + " are all in use.");
        }

        /// <summary>The base URL of a running Tally Connector, or null.</summary>
        public static async Task<string> FindRunningAsync(int[] ports)
        {
            foreach (var port in ports)
            {
                var url = "http://127.0.0.1:" + port;
                try
                {
                    // Another program on the port does not answer our ping.
                    if ((await Http.GetStringAsync(url + "/api/ping")).StartsWith("Tally Connector")) return url;
                }
                catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException) { }
            }
            return null;
        }

        public static async Task PostAsync(string baseUrl, string path)
        {
            using (await Http.PostAsync(baseUrl + path, new StringContent(""))) { }
        }

        private async Task AcceptAsync()
        {
            while (true)
            {
                TcpClient client;
                try { client = await _listener.AcceptTcpClientAsync(); }
                catch (Exception e) when (e is ObjectDisposedException || e is SocketException || e is InvalidOperationException) { return; }
                _ = Task.Run(() => Answer(client));
            }
        }

        // Just enough HTTP for three requests.
        private void Answer(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                try
                {
                    var reader = new StreamReader(stream, Encoding.ASCII);
                    var request = reader.ReadLine()?.Split(' ');
                    while (!string.IsNullOrEmpty(reader.ReadLine())) { }   // headers; the bodies are empty
                    var route = request != null && request.Length > 1 ? request[0] + " " + request[1] : "";
                    var raise = route == "POST /api/show" ? OnShow : route == "POST /api/quit" ? OnQuit : null;
                    var known = raise != null || route == "GET /api/ping";
                    string status = known ? "200 OK" : "404 Not Found", body = route == "GET /api/ping" ? Hello : known ? "ok" : "not found";
                    var bytes = Encoding.UTF8.GetBytes($"HTTP/1.1 {status}\r\nContent-Type: text/plain; charset=utf-8\r\nContent-Length: {Encoding.UTF8.GetByteCount(body)}\r\nConnection: close\r\n\r\n{body}");
                    stream.Write(bytes, 0, bytes.Length);
                    raise?.Invoke();   // answered first: quitting stops this server
                }
                catch (IOException) { }
            }
        }

        public void Dispose() => _listener.Stop();
    }
}
