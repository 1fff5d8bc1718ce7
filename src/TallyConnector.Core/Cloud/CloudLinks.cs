/*
 * Keeps the map from Tally company key to Link, loaded from links.json in the engine's home folder
 * and written back by Save under a lock on that map. It also runs two sign-in flows, QR pairing
 * and phone. Each flow asks the server to start, stores a view for the UI and a
 * CancellationTokenSource, then starts an unawaited PollAsync loop. That loop asks the server once
 * a second until the sign-in is approved, expired or cancelled, and approval hands the token to
 * Account.SignIn. Starting a flow first cancels the previous poll of the same kind, and each
 * change is announced through Engine.Changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using TallyConnector.Core.Store;
using TallyConnector.Core.Tally;

namespace TallyConnector.Core.Cloud
{
    /// <summary>
    /// The links of Tally companies to Cashflow OS companies (links.json), and signing in:
    /// QR pairing or one SMS from the phone, each polled in the background until it is decided.
    /// </summary>
    public sealed class CloudLinks
    {
        /// <summary>
        /// Each poll waits this long before every request, including the first.
        /// </summary>
        private static readonly TimeSpan PollEvery = TimeSpan.FromSeconds(1);
        private readonly Engine _engine;
        private readonly string _path;
        private PairingView _pairing;
        private PhoneView _phone;
        /// <summary>
        /// One source per flow, replaced on each start. Cancelling an old source ends its loop at
        /// the next delay, or right after a request already in flight.
        /// </summary>
        private CancellationTokenSource _pairingStop, _phoneStop;

        internal CloudLinks(Engine engine)
        {
            _engine = engine;
            _path = Path.Combine(engine.Home, "links.json");
            Links = Files.Read<Dictionary<string, Link>>(_path) ?? new Dictionary<string, Link>();
        }

        /// <summary>The server URL in use.</summary>
        public string Server => Engine.IsDefaultServer(_engine.Settings.CashflowServer) ? Meta.DefaultServer : _engine.Settings.CashflowServer.Trim();
        /// <summary>
        /// A new client is built on each access, so a changed CashflowServer setting applies to the
        /// next call.
        /// </summary>
        internal CashflowApi Api => new CashflowApi(Server);

        /// <summary>By Tally company key.</summary>
        public Dictionary<string, Link> Links { get; }
        /// <summary>
        /// A link counts only once it holds an API key; a refused link still counts.
        /// </summary>
        public bool AnyLinked => Links.Values.Any(l => !string.IsNullOrEmpty(l.ApiKey));

        public CloudView View(string key)
        {
            // An unknown key gives an all-default view, which reads as not linked.
            if (!Links.TryGetValue(key, out var link)) return new CloudView();
            // BooksOf can be null, and then nothing is pending. The masters entry is counted apart
            // from months: pending masters plus two months gives PendingMonths 2 and
            // PendingMasters true.
            var pending = _engine.BooksOf(key)?.Pending(link.TenantId) ?? new List<string>();
            return new CloudView
            {
                Linked = !string.IsNullOrEmpty(link.ApiKey),
                Refused = link.Refused == true,
                LastError = link.LastError,
                TenantName = link.TenantName,
                PendingMonths = pending.Count(p => p != Books.Masters),
                PendingMasters = pending.Contains(Books.Masters),
                LastUploadAt = link.LastUploadAt,
            };
        }

        /// <summary>Stops sending this company; its saved data stays.</summary>
        public void Unlink(string key)
        {
            // For an unknown key nothing is saved and no note is written.
            if (!Links.TryGetValue(key, out var link)) return;
            // The removal takes the same lock that Save holds while writing, so the file never
            // sees a half-changed map.
            lock (Links) Links.Remove(key);
            Save();
            _engine.Note("info", link.TallyName + " disconnected from Cashflow OS.");
        }

        /// <summary>The tenant with the same GSTIN, else the same name (both ignoring case), else null.</summary>
        public static Tenant Suggest(Company company, List<Tenant> tenants)
        {
            // A blank value on the company side never matches, so a company without a GSTIN falls
            // through to name matching. Comparison trims both sides and ignores case.
            bool Same(string a, string b) => !string.IsNullOrWhiteSpace(a) && string.Equals(a.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);
            // A GSTIN match anywhere in the list wins over any name match, even one earlier in the
            // list.
            return tenants.FirstOrDefault(t => Same(company.Gstin, t.Gstin)) ?? tenants.FirstOrDefault(t => Same(company.Name, t.Name));
        }

        internal void Save()
        {
            // ConnectAsync and Unlink lock this same map object while changing it.
            lock (Links) Files.Write(_path, Links);
            _engine.Changed();
        }

        // ---------------------------------------------------------------- sign-in

        public async Task StartPairingAsync()
        {
            // Any earlier pairing is cancelled and forgotten before the server is asked. If
            // PairAsync throws, no pairing view remains.
            StopPairing(false);
            var answer = await Api.PairAsync();
            var view = new PairingView
            {
                Status = "pending",
                Code = (string)answer["code"],
                QrText = (string)answer["qr"],
                ExpiresAt = (string)answer["expiresAt"],
            };
            var stop = new CancellationTokenSource();
            // The view is stored before polling starts, so PairingViewNow shows the code at once.
            _pairing = view;
            _pairingStop = stop;
            _engine.Changed();
            // The lambda reads this view's code. The task is not awaited, so the method returns
            // while polling goes on.
            _ = PollAsync(view, () => Api.PairStatusAsync(view.Code), stop.Token);
        }

        public PairingView PairingViewNow() => _pairing;

        public async Task StartPhoneAsync(string phone)
        {
            // Spaces and dashes are removed, then an optional +91, 91 or 0 may come before ten
            // digits starting with 6 to 9. For example, "98765 43210" becomes "9876543210", which
            // is captured and sent as "+919876543210".
            var match = Regex.Match(Regex.Replace(phone ?? "", @"[\s-]", ""), @"^(?:\+?91|0)?([6-9][0-9]{9})$");
            if (!match.Success) throw new ArgumentException("Enter your 10-digit mobile number, for example 98765 43210.");
            // Validation runs before this point, so a bad number leaves any running phone sign-in
            // untouched.
            StopPhone(false);
            var number = "+91" + match.Groups[1].Value;
            var answer = await Api.PhoneAsync(number);
            string to = (string)answer["to"], text = (string)answer["text"], whatsapp = (string)answer["whatsapp"];
            var view = new PhoneView
            {
                Status = "pending",
                Phone = number,
                To = to,
                QrText = "sms:" + to + "?body=" + Uri.EscapeDataString(text),
                Whatsapp = whatsapp == null ? null : "https://wa.me/" + whatsapp.TrimStart('+') + "?text=" + Uri.EscapeDataString(text),
                ExpiresAt = (string)answer["expiresAt"],
            };
            var stop = new CancellationTokenSource();
            _phone = view;
            _phoneStop = stop;
            _engine.Changed();
            var id = (string)answer["id"];
            // The request id from the start answer is what each poll asks about.
            _ = PollAsync(view, () => Api.PhoneStatusAsync(id), stop.Token);
        }

        public PhoneView PhoneViewNow() => _phone;

        /// <summary>Stops polling; false also forgets the view.</summary>
        public void StopPairing(bool keepView)
        {
            // Cancelling ends the poll. With keepView true the last status, such as approved or
            // expired, stays visible.
            _pairingStop?.Cancel();
            if (!keepView) _pairing = null;
        }

        public void StopPhone(bool keepView)
        {
            _phoneStop?.Cancel();
            if (!keepView) _phone = null;
        }

        public void CancelSignIn()
        {
            StopPairing(false);
            StopPhone(false);
        }

        // Asks until the server approves or the request expires; approval signs the Account in.
        private async Task PollAsync(SignInView view, Func<Task<JObject>> ask, CancellationToken stop)
        {
            while (true)
            {
                // The delay comes first, and it is where a cancel ends the loop without error.
                try { await Task.Delay(PollEvery, stop); }
                catch (OperationCanceledException) { return; }
                // Expiry is checked locally before asking. A missing or unparsable ExpiresAt skips
                // this check and leaves expiry to the server's "expired" status.
                if (DateTimeOffset.TryParse(view.ExpiresAt, out var expires) && expires < DateTimeOffset.UtcNow)
                {
                    view.Status = "expired";
                    _engine.Changed();
                    return;
                }
                try
                {
                    var answer = await ask();
                    // An answer that arrives after a cancel is dropped, so a stopped sign-in can
                    // never sign the account in.
                    if (stop.IsCancellationRequested) return;
                    // A successful request clears the error left by an earlier failed one.
                    view.Error = null;
                    var now = (string)answer["status"];
                    if (now == "approved")
                    {
                        view.Status = now;
                        // No Changed call here, because Account.SignIn saves the account and calls
                        // Changed itself.
                        _engine.Account.SignIn((string)answer["token"], (string)answer["who"], (string)answer["phone"]);
                        return;
                    }
                    if (now == "expired")
                    {
                        view.Status = now;
                        _engine.Changed();
                        return;
                    }
                }
                catch (ApiException e) { view.Error = e.Message; }
                // Reached after any round that did not end the loop, whether still pending or
                // failed, so the UI sees the latest error.
                _engine.Changed();
            }
        }
    }
}
