/*
 * Checks a server for a newer release, downloads it, verifies it and passes it to an install
 * callback. Start runs a background loop that calls CheckAsync(false) one minute after starting
 * and then every four hours, and a user can call CheckAsync(true) at any time. CheckAsync compares
 * the manifest's version with the running one and decides whether to install. It then calls
 * DownloadAsync, which returns a path only after the SHA-256 hash and the Ed25519 signature both
 * match. Next it waits until no sync is running and awaits the callback. Progress and status live
 * in one UpdateView, which is replaced on each status change and announced through the engine's
 * Changed.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using TallyConnector.Core.Cloud;

namespace TallyConnector.Core.Update
{
    /// <summary>A release as the server describes it.</summary>
    public sealed class Manifest
    {
        [JsonProperty("version")] public string Version { get; set; }
        [JsonProperty("url")] public string Url { get; set; }
        /// <summary>Hex SHA-256 of the file.</summary>
        [JsonProperty("sha256")] public string Sha256 { get; set; }
        /// <summary>Base64 Ed25519 signature of the file.</summary>
        [JsonProperty("signature")] public string Signature { get; set; }
    }

    public sealed class UpdateView
    {
        /// <summary>checking | downloading | installing | ready | waiting | available | error | up-to-date</summary>
        public string Status { get; set; }
        public string LatestVersion { get; set; }
        public int Progress { get; set; }
        public string Error { get; set; }
        public string CheckedAt { get; set; }
    }

    /// <summary>
    /// Checks the server for a newer version, downloads it, and hands it to the App to install
    /// only when its SHA-256 and Ed25519 signature match the key built into the App.
    /// </summary>
    public sealed class Updater
    {
        private static readonly TimeSpan FirstCheck = TimeSpan.FromMinutes(1), Every = TimeSpan.FromHours(4);
        private readonly Engine _engine;
        private readonly string _version, _dir;
        private readonly bool _installed;
        /// <summary>
        /// Receives the verified file's path and the manifest; CheckAsync awaits it last, so an
        /// exception it throws ends in the error status.
        /// </summary>
        private readonly Func<string, Manifest, Task> _applyUpdate;
        private readonly Ed25519PublicKeyParameters _key;
        /// <summary>
        /// Set replaces the whole view; DownloadAsync only raises its Progress in place, so View()
        /// may return a snapshot that changes while downloading.
        /// </summary>
        private UpdateView _view = new UpdateView();
        private CancellationTokenSource _stop;
        /// <summary>
        /// 1 while a check runs, 0 otherwise; swapped atomically so a manual check and the
        /// background loop never overlap.
        /// </summary>
        private int _busy;

        /// <param name="publicKeyBase64">Base64 of the Ed25519 public key in DER form.</param>
        public Updater(Engine engine, string version, string dir, bool installed,
                       Func<string, Manifest, Task> applyUpdate, string publicKeyBase64)
        {
            _engine = engine;
            _version = version;
            _dir = dir;
            _installed = installed;
            _applyUpdate = applyUpdate;
            // Decoded once here: bad base64 throws FormatException, and a key of another algorithm
            // makes the cast throw, so construction fails instead of every check.
            _key = (Ed25519PublicKeyParameters)PublicKeyFactory.CreateKey(Convert.FromBase64String(publicKeyBase64));
        }

        public UpdateView View() => _view;

        public void Start()
        {
            // A second Start while the loop runs does nothing; after Stop clears _stop, Start
            // begins a fresh loop.
            if (_stop != null) return;
            _stop = new CancellationTokenSource();
            var stop = _stop.Token;
            Task.Run(async () =>
            {
                try
                {
                    // The token reaches only the delays, so Stop ends the loop at its next wait; a
                    // check already running still finishes.
                    await Task.Delay(FirstCheck, stop);
                    while (true)
                    {
                        await CheckAsync(false);
                        await Task.Delay(Every, stop);
                    }
                }
                catch (OperationCanceledException) { }
            });
        }

        public void Stop()
        {
            _stop?.Cancel();
            _stop = null;
        }

        /// <summary>
        /// Asks for a newer version and installs it: a manual check whenever this is the installed copy,
        /// a background one only when automatic updates are on and it has not failed before.
        /// </summary>
        public async Task CheckAsync(bool manual)
        {
            // Exchange returns the old value: 1 means another check holds the flag, so this call
            // returns without touching the view, and only the holder's finally resets it.
            if (Interlocked.Exchange(ref _busy, 1) == 1) return;
            // Declared outside the try so the error status can still show the version the server
            // named.
            string latest = null;
            try
            {
                Set("checking", null);
                var manifest = await new CashflowApi(_engine.Cloud.Server).UpdateAsync();
                latest = manifest?.Version;
                // System.Version compares part by part, so 1.10.0 is newer than 1.9.0; an
                // unparsable version throws and ends in the error status.
                if (manifest == null || new Version(manifest.Version) <= new Version(_version))
                {
                    Set("up-to-date", latest);
                    return;
                }
                // Example: installed copy, AutoUpdate null, FailedUpdate "2.1.0", manifest "2.1.0"
                // gives auto false, so the background check only reports it available, while a
                // manual check still installs it.
                var auto = _installed && _engine.Settings.AutoUpdate != false && _engine.Settings.FailedUpdate != manifest.Version;
                if (manual ? !_installed : !auto)
                {
                    Set("available", latest);
                    return;
                }
                // Returns only a verified file; a failed verification throws and lands in the
                // catch below.
                var file = await DownloadAsync(manifest);
                Set("ready", latest);
                // Installation waits for any running sync to end, polling every two seconds with
                // the status shown as waiting.
                while (_engine.SyncRunning)
                {
                    Set("waiting", latest);
                    await Task.Delay(2000);
                }
                Set("installing", latest);
                _engine.Note("info", $"Installing version {manifest.Version}.");
                await _applyUpdate(file, manifest);
            }
            catch (Exception e)
            {
                Set("error", latest, e.Message);
                _engine.Note("error", "Update failed: " + e.Message);
            }
            finally { Interlocked.Exchange(ref _busy, 0); }
        }

        private async Task<string> DownloadAsync(Manifest manifest)
        {
            Directory.CreateDirectory(_dir);
            var file = Path.Combine(_dir, "TallyConnector-" + manifest.Version + ".exe");
            Set("downloading", manifest.Version);
            // ResponseHeadersRead lets the body be read in chunks, so progress updates during the
            // download instead of after buffering it all.
            using (var response = await CashflowApi.Http.GetAsync(manifest.Url, HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();
                // Without a Content-Length header total is 0, and Progress stays at the 0 that
                // Set("downloading") gave it.
                var total = response.Content.Headers.ContentLength ?? 0;
                using (var from = await response.Content.ReadAsStreamAsync())
                using (var to = File.Create(file))
                {
                    var buffer = new byte[81920];
                    long done = 0;
                    int n;
                    while ((n = await from.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        await to.WriteAsync(buffer, 0, n);
                        done += n;
                        // Example: 40,960,000 of 81,920,000 bytes gives 50; the long arithmetic
                        // keeps done * 100 from overflowing.
                        if (total > 0) _view.Progress = (int)(done * 100 / total);
                        _engine.Changed();
                    }
                }
            }
            // Runs after both streams are closed; a failing file is deleted, so it never reaches
            // the install callback.
            if (!Verified(file, manifest))
            {
                File.Delete(file);
                throw new InvalidOperationException($"The download of version {manifest.Version} is not signed by Tally Connector; it was deleted.");
            }
            return file;
        }

        private bool Verified(string file, Manifest manifest)
        {
            var bytes = File.ReadAllBytes(file);
            using (var sha = SHA256.Create())
                if (!string.Equals(BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", ""), manifest.Sha256, StringComparison.OrdinalIgnoreCase))
                    return false;
            byte[] signature;
            // A null signature becomes an empty string, and malformed base64 counts as unverified.
            try { signature = Convert.FromBase64String(manifest.Signature ?? ""); }
            catch (FormatException) { return false; }
            var verifier = new Ed25519Signer();
            // false selects verification; the whole file is one message, matching a signature over
            // its bytes.
            verifier.Init(false, _key);
            verifier.BlockUpdate(bytes, 0, bytes.Length);
            return verifier.VerifySignature(signature);
        }

        private void Set(string status, string latest, string error = null)
        {
            // Each status gets a fresh view with a new CheckedAt; Progress is 0 only while
            // downloading and 100 otherwise.
            _view = new UpdateView
            {
                Status = status,
                LatestVersion = latest,
                Progress = status == "downloading" ? 0 : 100,
                Error = error,
                CheckedAt = Store.Files.Now(),
            };
            _engine.Changed();
        }
    }
}
