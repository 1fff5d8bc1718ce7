using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using CashflowStub;
using Newtonsoft.Json.Linq;
using TallyConnector.Core;
using TallyStub;

namespace TallyConnector.Core.Tests
{
    /// <summary>Both stand-ins on free loopback ports, and a home folder for Engines pointed at them.</summary>
    public sealed class World : IDisposable
    {
        /// <summary>
        /// This is the form a 10-digit number takes after the engine normalises it, which the
        /// sign-in tests compare against.
        /// </summary>
        public const string Phone = "+919876543210";
        private static readonly HttpClient Http = new HttpClient();
        public readonly TallyServer Tally;
        public readonly CashflowServer Cloud;
        /// <summary>
        /// Every World gets a fresh folder, so saved settings, links and tokens never leak between
        /// tests.
        /// </summary>
        public readonly string Home = Path.Combine(Path.GetTempPath(), "tc-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// This collects every line the engines report. The callback takes a lock on it before
        /// adding, because engines may report from other threads.
        /// </summary>
        public readonly List<string> Lines = new List<string>();
        private readonly List<Engine> _engines = new List<Engine>();

        public World(string updates = null)
        {
            // Port 0 lets the OS choose the port, and the data files are read from the test output
            // folder.
            Tally = TallyServer.Start(0, Path.Combine(AppContext.BaseDirectory, "books.xml"));
            Cloud = CashflowServer.Start(0, Path.Combine(AppContext.BaseDirectory, "seed.json"), updates);
        }

        /// <summary>An Engine as App makes it, on this world's home, pointed at the stand-ins.</summary>
        public Engine Engine(int? tallyPort = null)
        {
            var engine = new Engine(Home, line => { lock (Lines) Lines.Add(line); });
            engine.SaveSettings(s =>
            {
                s.TallyPort = tallyPort ?? Tally.Port;
                s.CashflowServer = Cloud.Url;
                // SyncEveryMin is set to 0 here, and
                // TheLoopSyncsEverythingOnceTheIntervalHasPassed sets it back to 60 when it needs
                // the loop.
                s.SyncEveryMin = 0;
            });
            _engines.Add(engine);
            return engine;
        }

        /// <summary>Tally found and signed in by QR, the phone approving the code.</summary>
        public async Task<Engine> SignedInAsync()
        {
            var engine = Engine();
            await engine.RefreshCompaniesAsync();
            await engine.Cloud.StartPairingAsync();
            await PostAsync("app/pair", new JObject { ["code"] = engine.Cloud.PairingViewNow().Code, ["phone"] = Phone });
            await Until(() => engine.Account.SignedIn);
            return engine;
        }

        public string Key(Engine engine, string name) => engine.TallyCompanies.Single(c => c.Name == name).Key;

        public async Task<JObject> PostAsync(string path, JObject body)
        {
            var response = await Http.PostAsync(Cloud.Url + "/connector/" + path, new StringContent(body.ToString(), Encoding.UTF8, "application/json"));
            return JObject.Parse(await response.Content.ReadAsStringAsync());
        }

        public async Task<JObject> GetAsync(string path) => JObject.Parse(await Http.GetStringAsync(Cloud.Url + "/connector/" + path));

        /// <summary>
        /// Checks the condition every 50 ms and throws TimeoutException once `seconds` (15 by
        /// default) have passed without it coming true.
        /// </summary>
        public static async Task Until(Func<bool> done, int seconds = 15)
        {
            for (var end = DateTime.UtcNow.AddSeconds(seconds); !done(); await Task.Delay(50))
                if (DateTime.UtcNow > end) throw new TimeoutException("The condition did not come true in time.");
        }

        public void Dispose()
        {
            foreach (var e in _engines) e.Stop();
            Tally.Dispose();
            Cloud.Dispose();
            try { Directory.Delete(Home, true); } catch (IOException) { }
        }
    }
}
