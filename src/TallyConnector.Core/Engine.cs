/*
 * Holds the connector's state and runs its background loop. The constructor loads settings, the
 * activity log and each saved company folder from the home folder, then builds Account and
 * CloudLinks. Start runs a loop that probes Tally every 5 seconds, pings the server every minute,
 * starts automatic syncs and writes vouchers every 15 seconds while Tally answers. Every state
 * change raises OnChanged through Changed(). _gate guards the company map and settings writes,
 * while Log has its own lock. Companies() merges open Tally companies, saved books and cloud links
 * into one row per key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TallyConnector.Core.Cloud;
using TallyConnector.Core.Store;
using TallyConnector.Core.Tally;

namespace TallyConnector.Core
{
    /// <summary>A row of the Companies page: an open Tally company, or one this PC has data or a link for.</summary>
    public sealed class CompanyRow
    {
        public string Key { get; set; }
        public string Name { get; set; }
        public string Gstin { get; set; }
        public string BooksFrom { get; set; }
        public bool Open { get; set; }
        public CloudView Cloud { get; set; }
        public SyncInfo LastSync { get; set; }
        public string LastError { get; set; }
        public bool Syncing { get; set; }
        public bool Queued { get; set; }
        public bool Paused { get; set; }
        public SyncProgress Progress { get; set; }
    }

    /// <summary>
    /// The connector's state and its background loop: finds TallyPrime, keeps the books of linked
    /// companies on this PC, sends them to Cashflow OS and writes vouchers from there into Tally.
    /// </summary>
    public sealed partial class Engine
    {
        /// <summary>
        /// Note trims the activity log to this many entries before saving it.
        /// </summary>
        private const int LogSize = 500;
        private readonly Action<string> _log;
        /// <summary>
        /// Guards _books and settings changes; Companies takes it before locking Cloud.Links.
        /// </summary>
        private readonly object _gate = new object();
        private readonly string _settingsPath, _activityPath;
        /// <summary>
        /// Keyed by company key; filled at startup from the companies folder and added to by
        /// Remember.
        /// </summary>
        private readonly Dictionary<string, Books> _books = new Dictionary<string, Books>();
        /// <summary>
        /// Non-null while a loop runs, so a second Start does nothing.
        /// </summary>
        private CancellationTokenSource _stop;
        /// <summary>
        /// When the loop next pings the server; SaveSettings sets it to MinValue on a server change
        /// so the next pass pings at once.
        /// </summary>
        private DateTime _nextPing;

        public Engine(string home, Action<string> log)
        {
            Home = home;
            _log = log;
            Directory.CreateDirectory(home);
            _settingsPath = Path.Combine(home, "settings.json");
            _activityPath = Path.Combine(home, "activity.json");
            // When Files.Read gives null, defaults are used and nothing is written until the
            // settings are saved.
            Settings = Files.Read<Settings>(_settingsPath) ?? new Settings();
            Log = Files.Read<List<LogEntry>>(_activityPath) ?? new List<LogEntry>();
            var companies = Path.Combine(home, "companies");
            if (Directory.Exists(companies))
                foreach (var dir in Directory.GetDirectories(companies))
                {
                    var books = new Books(dir);
                    // A folder whose saved info has no key is skipped and never listed.
                    if (books.Info?.Key != null) _books[books.Info.Key] = books;
                }
            // Home is already set here, which Account's constructor needs to locate account.json.
            Account = new Account(this);
            Cloud = new CloudLinks(this);
        }

        public string Home { get; }
        public Settings Settings { get; }
        public Account Account { get; }
        public CloudLinks Cloud { get; }
        /// <summary>Set by the App.</summary>
        public Update.Updater Updater { get; set; }
        /// <summary>Newest first. Lock it while reading.</summary>
        public List<LogEntry> Log { get; }
        public event Action OnChanged;

        public bool TallyConnected { get; private set; }
        /// <summary>A probe is running and Tally has not answered yet.</summary>
        public bool TallyChecking { get; private set; }
        public string TallyError { get; private set; }
        public List<Company> TallyCompanies { get; private set; } = new List<Company>();
        public bool Refreshing { get; private set; }
        /// <summary>Whether the Cashflow OS server answers; null until known.</summary>
        public bool? Internet { get; private set; }

        public static bool IsDefaultServer(string text) =>
            string.IsNullOrWhiteSpace(text) || string.Equals(text.Trim().TrimEnd('/'), Meta.DefaultServer, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Handlers run synchronously on the caller's thread, often the loop's background thread.
        /// </summary>
        internal void Changed() => OnChanged?.Invoke();

        /// <summary>
        /// A new client per call, so a changed host or port applies to the next request.
        /// </summary>
        internal TallyClient Tally() => new TallyClient(Settings.TallyHost, Settings.TallyPort);

        internal Books BooksOf(string key)
        {
            lock (_gate) return _books.TryGetValue(key, out var books) ? books : null;
        }

        /// <summary>Changes, saves and applies the settings.</summary>
        public void SaveSettings(Action<Settings> change)
        {
            // Snapshots taken under the lock, before the change, show afterwards what the change
            // altered.
            string tally, server;
            lock (_gate)
            {
                tally = Settings.TallyHost + ":" + Settings.TallyPort;
                server = Cloud.Server;
                change(Settings);
                Files.Write(_settingsPath, Settings);
            }
            // A new Tally address starts a probe without waiting for it.
            if (tally != Settings.TallyHost + ":" + Settings.TallyPort) _ = RefreshCompaniesAsync();
            if (server != Cloud.Server)
            {
                // Connectivity goes back to unknown and the next loop pass pings the new server.
                Internet = null;
                _nextPing = DateTime.MinValue;
            }
            Changed();
        }

        public void Note(string level, string text)
        {
            var entry = new LogEntry { At = Files.Now(), Level = level, Text = text };
            // Log is locked rather than _gate, matching the rule that readers of Log lock it.
            lock (Log)
            {
                Log.Insert(0, entry);
                // With 501 entries, RemoveRange(500, 1) drops the oldest one.
                if (Log.Count > LogSize) Log.RemoveRange(LogSize, Log.Count - LogSize);
                Files.Write(_activityPath, Log);
            }
            _log($"{entry.At} {level.ToUpperInvariant()} {text}");
            Changed();
        }

        public bool IsPaused(string key) => Settings.Paused.Contains(key);
        public bool AllowsWrites(string key) => Settings.AllowWrites.Contains(key);

        /// <summary>
        /// Removing first means pausing a key twice does not add it twice.
        /// </summary>
        public void SetPaused(string key, bool paused) =>
            SaveSettings(s => { s.Paused.Remove(key); if (paused) s.Paused.Add(key); });

        public void SetAllowWrites(string key, bool allow) =>
            SaveSettings(s => { s.AllowWrites.Remove(key); if (allow) s.AllowWrites.Add(key); });

        // ---------------------------------------------------------------- loop

        public void Start()
        {
            if (_stop != null) return;
            _stop = new CancellationTokenSource();
            var stop = _stop.Token;
            // The token is captured, so the loop keeps its own token after Stop clears _stop.
            Task.Run(() => LoopAsync(stop));
        }

        public void Stop()
        {
            // The loop exits at its next check; probes, pings and writes already under way are not
            // given the token and run to the end.
            _stop?.Cancel();
            _stop = null;
        }

        private async Task LoopAsync(CancellationToken stop)
        {
            // MinValue makes the first pass probe at once, and write vouchers as soon as Tally
            // answers.
            DateTime nextProbe = DateTime.MinValue, nextWrites = DateTime.MinValue;
            while (!stop.IsCancellationRequested)
            {
                try
                {
                    var now = DateTime.UtcNow;
                    if (now >= nextProbe)
                    {
                        await ProbeAsync();
                        // The gap counts from before the await; a 3 second probe leaves the next
                        // one due 2 seconds after it ends.
                        nextProbe = now.AddSeconds(5);
                    }
                    if (now >= _nextPing)
                    {
                        // Set before the ping, so a ping that throws is retried a minute later,
                        // not every second.
                        _nextPing = now.AddMinutes(1);
                        Internet = await Cloud.Api.PingAsync();
                        Changed();
                    }
                    // Automatic sync and voucher writes only run while the last probe succeeded.
                    if (TallyConnected) AutoSync(now);
                    if (TallyConnected && now >= nextWrites)
                    {
                        nextWrites = now.AddSeconds(15);
                        await WriteVouchersAsync();
                    }
                }
                catch (Exception e) { _log($"{Files.Now()} ERROR loop: {e}"); }
                // The one-second pause between passes; cancelling ends it early and the while
                // check then stops the loop.
                try { await Task.Delay(1000, stop); }
                catch (OperationCanceledException) { }
            }
        }

        // Every SyncEveryMin minutes after the last automatic sync, sync everything.
        private void AutoSync(DateTime now)
        {
            // Zero or a negative interval turns automatic sync off.
            var every = Settings.SyncEveryMin;
            if (every <= 0) return;
            // With SyncEveryMin 30 and the last run at 10:00 UTC, nothing happens before 10:30; a
            // missing or unreadable time syncs now.
            if (DateTime.TryParse(Settings.LastAutoSyncAt, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var last)
                && now < last.ToUniversalTime().AddMinutes(every)) return;
            // The new time is saved first, so later passes wait a full interval.
            SaveSettings(s => s.LastAutoSyncAt = Files.Now());
            RequestSync();
        }

        // ---------------------------------------------------------------- Tally

        /// <summary>"Refresh companies" / "Check again": asks Tally now.</summary>
        public async Task RefreshCompaniesAsync()
        {
            // Lets the UI show the refresh while the probe runs; the finally clears it even when
            // the probe throws.
            Refreshing = true;
            Changed();
            try { await ProbeAsync(); }
            finally
            {
                Refreshing = false;
                Changed();
            }
        }

        private async Task ProbeAsync()
        {
            // Host and port are read only for the messages; Tally() reads the settings again.
            var host = Settings.TallyHost;
            var port = Settings.TallyPort;
            TallyChecking = true;
            Changed();
            try
            {
                var companies = await Tally().CompaniesAsync();
                // Every company seen gets a saved folder before the state changes.
                foreach (var c in companies) Remember(c);
                // Noted only when Tally comes back; one company reads "1 company open", three read
                // "3 companies open".
                if (!TallyConnected) Note("ok", $"TallyPrime found at {host}:{port}: {companies.Count} compan{(companies.Count == 1 ? "y" : "ies")} open.");
                TallyCompanies = companies;
                TallyConnected = true;
                TallyError = null;
            }
            catch (TallyException e)
            {
                // The warning is written only on the change from connected to not connected.
                if (TallyConnected) Note("warn", "TallyPrime stopped answering: " + e.Message);
                TallyConnected = false;
                TallyError = e.Message;
                // An empty list, so no company shows as open while Tally is down.
                TallyCompanies = new List<Company>();
            }
            finally
            {
                TallyChecking = false;
                Changed();
            }
        }

        // A company seen in Tally gets its folder, so it is listed after Tally closes it.
        private void Remember(Company c)
        {
            lock (_gate)
            {
                if (!_books.TryGetValue(c.Key, out var books))
                {
                    // The folder name replaces each character other than a letter, digit or '-'
                    // with '_', so "A.B C" becomes "A_B_C".
                    var dir = Path.Combine(Home, "companies", new string(c.Key.Select(ch => char.IsLetterOrDigit(ch) || ch == '-' ? ch : '_').ToArray()));
                    _books[c.Key] = books = new Books(dir, new CompanyInfo { Key = c.Key });
                }
                var info = books.Info;
                // The info file is rewritten only when the name, GSTIN or books start date
                // changed.
                if (info.Name == c.Name && info.Gstin == c.Gstin && info.BooksFrom == c.BooksFrom) return;
                info.Name = c.Name;
                info.Gstin = c.Gstin;
                info.BooksFrom = c.BooksFrom;
                books.SaveInfo();
            }
        }

        /// <summary>Every open Tally company, and every company this PC has saved data or a link for.</summary>
        public List<CompanyRow> Companies()
        {
            // A snapshot, so a probe replacing the list mid-build does not mix two lists.
            var open = TallyCompanies;
            List<string> keys;
            // Keys of open companies come first, then saved books, then links; Distinct keeps the
            // first occurrence.
            lock (_gate) lock (Cloud.Links) keys = open.Select(c => c.Key).Concat(_books.Keys).Concat(Cloud.Links.Keys).Distinct().ToList();
            return keys.Select(key =>
            {
                var company = open.FirstOrDefault(c => c.Key == key);
                var info = BooksOf(key)?.Info;
                Cloud.Links.TryGetValue(key, out var link);
                var syncing = SyncRunning && SyncCompany == key;
                // The name falls back from Tally to saved info to the link's Tally name, and
                // finally to the key.
                return new CompanyRow
                {
                    Key = key,
                    Name = company?.Name ?? info?.Name ?? link?.TallyName ?? key,
                    Gstin = company?.Gstin ?? info?.Gstin,
                    BooksFrom = (company?.BooksFrom ?? info?.BooksFrom)?.ToString("d MMM yyyy", CultureInfo.InvariantCulture),
                    Open = company != null,
                    Cloud = Cloud.View(key),
                    LastSync = info?.LastSync,
                    LastError = info?.LastError,
                    Syncing = syncing,
                    Queued = IsQueued(key),
                    Paused = IsPaused(key),
                    Progress = syncing ? SyncProgress : null,
                };
            }).ToList();
        }
    }
}
