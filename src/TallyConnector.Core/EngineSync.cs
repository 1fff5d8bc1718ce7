/*
 * Runs sync jobs for linked Tally companies one at a time. Enqueue adds a job under _gate and
 * starts a WorkAsync loop only when none is running, and the loop takes jobs in order until the
 * queue is empty. A full job reads the masters, each month's vouchers and each month-end balance
 * from Tally into Books, then uploads whatever Books reports as pending for the link's tenant; an
 * upload-only job skips the reading. Outcomes are recorded on the Link and in notes, and progress
 * updates reach the UI through Changed. Linking stores the server's key and queues a sync, and
 * WriteVouchersAsync imports Cashflow OS vouchers into Tally and reports each result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using TallyConnector.Core.Cloud;
using TallyConnector.Core.Store;
using TallyConnector.Core.Tally;

namespace TallyConnector.Core
{
    /// <summary>Where a running sync is.</summary>
    public sealed class SyncProgress
    {
        /// <summary>vouchers | balances | upload</summary>
        public string Phase { get; set; }
        /// <summary>
        /// Counts months read during vouchers and balances, and months sent during upload; the
        /// masters are never counted.
        /// </summary>
        public int MonthsDone { get; set; }
        /// <summary>
        /// Set to the number of months to read, or for an upload to the pending items minus the
        /// masters.
        /// </summary>
        public int MonthsTotal { get; set; }
        /// <summary>
        /// The number of vouchers read in this sync, carried into the upload progress.
        /// </summary>
        public int Vouchers { get; set; }
    }

    // Sync, upload, writes into Tally and linking: one job runs at a time, the rest queue.
    public sealed partial class Engine
    {
        /// <summary>
        /// A first-in first-out queue. Enqueue keeps at most one full and one upload-only job per
        /// key; the running job is already off the list.
        /// </summary>
        private readonly List<(string Key, bool UploadOnly)> _queue = new List<(string Key, bool UploadOnly)>();

        /// <summary>
        /// Set under _gate in Enqueue and cleared under _gate in WorkAsync, so only one worker loop
        /// exists at a time.
        /// </summary>
        public bool SyncRunning { get; private set; }
        public string SyncCompany { get; private set; }
        public SyncProgress SyncProgress { get; private set; }
        /// <summary>What the sync is doing; "" when idle.</summary>
        public string SyncLine { get; private set; } = "";

        /// <summary>Linked with a key, not refused, not paused, open in Tally.</summary>
        public bool ShouldSync(string key) =>
            Cloud.Links.TryGetValue(key, out var link) && !string.IsNullOrEmpty(link.ApiKey) && link.Refused != true
            && !IsPaused(key) && TallyCompanies.Any(c => c.Key == key);

        /// <summary>Reads the company from Tally and sends it; null = every company that should sync.</summary>
        public void RequestSync(string key = null)
        {
            // An explicit key is queued even if ShouldSync is false, and RunAsync then checks the
            // link itself. With no key, only companies passing ShouldSync are queued.
            if (key != null) Enqueue(key, false);
            else foreach (var c in TallyCompanies.Where(c => ShouldSync(c.Key))) Enqueue(c.Key, false);
        }

        /// <summary>Sends what is pending, without reading Tally.</summary>
        public void RequestUpload(string key) => Enqueue(key, true);

        private bool IsQueued(string key)
        {
            // The job being run has already been removed from the list, so it does not count here.
            lock (_gate) return _queue.Any(j => j.Key == key);
        }

        private void Enqueue(string key, bool uploadOnly)
        {
            lock (_gate)
            {
                // A queued sync sends too.
                if (_queue.Any(j => j.Key == key && (!j.UploadOnly || uploadOnly))) return;
                // A queued full job absorbs a later upload request, because it ends with an
                // upload. A queued upload-only job does not absorb a full request, so both then
                // stay queued.
                _queue.Add((key, uploadOnly));
                if (SyncRunning)
                {
                    // The running worker will pick this job up, so only the UI is told.
                    Changed();
                    return;
                }
                // Set inside the lock so two callers cannot both start a worker; Task.Run itself
                // happens outside it.
                SyncRunning = true;
            }
            Changed();
            Task.Run(WorkAsync);
        }

        private async Task WorkAsync()
        {
            while (true)
            {
                (string Key, bool UploadOnly) job;
                lock (_gate)
                {
                    // Emptiness is checked and SyncRunning cleared under the same lock Enqueue
                    // uses. A job added just after this point then finds SyncRunning false and
                    // starts a new worker.
                    if (_queue.Count == 0)
                    {
                        SyncRunning = false;
                        SyncCompany = null;
                        SyncProgress = null;
                        SyncLine = "";
                        break;
                    }
                    job = _queue[0];
                    _queue.RemoveAt(0);
                    SyncCompany = job.Key;
                    // Progress left over from the previous job is cleared before this one reports.
                    SyncProgress = null;
                }
                Changed();
                // An unexpected exception becomes a note, and the loop goes on to the next job.
                try { await RunAsync(job.Key, job.UploadOnly); }
                catch (Exception e) { Note("error", "Sync stopped: " + e.Message); }
            }
            Changed();
        }

        private async Task RunAsync(string key, bool uploadOnly)
        {
            var books = BooksOf(key);
            // A removed link, a link without a key, or no books ends the job silently.
            if (!Cloud.Links.TryGetValue(key, out var link) || string.IsNullOrEmpty(link.ApiKey) || books == null) return;
            if (!uploadOnly)
            {
                var company = TallyCompanies.FirstOrDefault(c => c.Key == key);
                try
                {
                    // A company closed in Tally is recorded like a read failure in
                    // books.Info.LastError, and the upload is skipped for this job.
                    if (company == null) throw new TallyException(link.TallyName + " is not open in TallyPrime");
                    await ReadAsync(company, books);
                }
                catch (TallyException e)
                {
                    books.Info.LastError = e.Message;
                    books.SaveInfo();
                    Note("error", $"{link.TallyName}: could not read from Tally. {e.Message}");
                    return;
                }
            }
            await UploadAsync(link, books);
        }

        // The masters, then each month's vouchers, then each ledger's balance at each month end.
        private async Task ReadAsync(Company company, Books books)
        {
            var tally = Tally();
            var today = DateTime.Today;
            // Without BooksFrom, reading starts at 1 April of the current financial year, so a
            // date from January to March goes back to the previous year's April.
            var first = company.BooksFrom ?? new DateTime(today.Month >= 4 ? today.Year : today.Year - 1, 4, 1);
            var months = new List<DateTime>();
            // Runs from the first month through the current month inclusive: starting in April on
            // a June date gives April, May and June.
            for (var m = new DateTime(first.Year, first.Month, 1); m <= today; m = m.AddMonths(1)) months.Add(m);

            var progress = new SyncProgress { Phase = "vouchers", MonthsTotal = months.Count };
            SyncProgress = progress;
            SyncLine = "Reading " + company.Name + " from Tally";
            Changed();
            var masters = await tally.LedgersAsync(company.Name, today);
            // Today's closing balances are dropped from the masters, because each month's balances
            // are saved with that month.
            foreach (var l in masters) l.Closing = null;   // balances go with each month
            var vouchers = new List<List<Voucher>>();
            foreach (var m in months)
            {
                // Covers the 1st through the month's last day: AddMonths(1).AddDays(-1) on the 1st
                // of February gives the 28th or 29th.
                vouchers.Add(await tally.VouchersAsync(company.Name, m, m.AddMonths(1).AddDays(-1)));
                progress.MonthsDone++;
                progress.Vouchers += vouchers.Last().Count;
                Changed();
            }

            // Nothing has been saved yet, so a Tally failure while reading vouchers leaves the
            // books as they were.
            progress.Phase = "balances";
            progress.MonthsDone = 0;
            SyncLine = "Reading balances of " + company.Name;
            books.Save(Books.Masters, masters);
            for (var i = 0; i < months.Count; i++)
            {
                // Balances are taken on each month's last day, including the current month's last
                // day.
                var balances = await tally.LedgersAsync(company.Name, months[i].AddMonths(1).AddDays(-1));
                // The same "yyyy-MM" key is later sent as the upload's month.
                books.Save(months[i].ToString("yyyy-MM"), new JObject
                {
                    ["vouchers"] = JArray.FromObject(vouchers[i]),
                    ["balances"] = new JArray(balances.Select(b => new JObject { ["ledger"] = b.Name, ["closing"] = b.Closing })),
                });
                progress.MonthsDone++;
                Changed();
            }
            // LastSync is set only after every month has been saved.
            books.Info.LastSync = new SyncInfo { At = Files.Now(), Vouchers = progress.Vouchers };
            books.Info.LastError = null;
            books.SaveInfo();
        }

        // Sends what differs from what was last sent, with the link's key.
        private async Task UploadAsync(Link link, Books books)
        {
            // Books decides what is pending for this tenant id, using what MarkSent recorded.
            var pending = books.Pending(link.TenantId);
            var progress = new SyncProgress
            {
                Phase = "upload",
                MonthsTotal = pending.Count(p => p != Books.Masters),
                Vouchers = SyncProgress?.Vouchers ?? 0,
            };
            SyncProgress = progress;
            SyncLine = "Sending " + link.TallyName + " to Cashflow OS";
            Changed();
            // One client serves the whole upload, so a server change midway does not split it.
            var api = Cloud.Api;
            try
            {
                foreach (var item in pending)
                {
                    // The masters go with month null, which UploadAsync sends as kind "masters".
                    await api.UploadAsync(link.ApiKey, link.TallyName, item == Books.Masters ? null : item, books.Load(item));
                    // Each item is marked as soon as it is sent. After a failure midway, only the
                    // unsent items stay pending for the next run.
                    books.MarkSent(link.TenantId, item);
                    if (item != Books.Masters) progress.MonthsDone++;
                    Changed();
                }
                // LastUploadAt moves only when something was sent. Success also clears the error
                // and the refusal.
                if (pending.Count > 0) link.LastUploadAt = Files.Now();
                link.LastError = null;
                link.Refused = null;
                Cloud.Save();
                // For example, two months plus the masters reads "sent 2 months and the masters to
                // …", and one month reads "1 month".
                Note("ok", pending.Count == 0 ? $"{link.TallyName}: synced, nothing new to send."
                    : $"{link.TallyName}: sent {progress.MonthsDone} month{(progress.MonthsDone == 1 ? "" : "s")}{(pending.Contains(Books.Masters) ? " and the masters" : "")} to {link.TenantName}.");
            }
            catch (ApiException e) when (e.Status == 401 || e.Status == 403)
            {
                // A 401 or 403 here refuses the link's key, not the account token. Refused stops
                // ShouldSync and WriteVouchersAsync from using the link until it is reconnected.
                link.Refused = true;
                Cloud.Save();
                Note("error", $"{link.TallyName}: Cashflow OS refused this PC's key. Reconnect the company.");
            }
            catch (ApiException e)
            {
                // Any other error, status 0 included, only records the message, and the link stays
                // in use.
                link.LastError = e.Message;
                Cloud.Save();
                Note("error", $"{link.TallyName}: could not send to Cashflow OS. {e.Message}");
            }
        }

        // Vouchers made in Cashflow OS go into each open, linked company that allows it.
        private async Task WriteVouchersAsync()
        {
            // A copy is taken so the company list can change while awaiting.
            foreach (var company in TallyCompanies.ToList())
            {
                if (!AllowsWrites(company.Key) || !Cloud.Links.TryGetValue(company.Key, out var link)
                    || string.IsNullOrEmpty(link.ApiKey) || link.Refused == true) continue;
                var api = Cloud.Api;
                // A failure stops this company's remaining vouchers for this round. It is written
                // to the log only, and the next company is still tried.
                try
                {
                    foreach (var (id, voucher) in await api.VouchersAsync(link.ApiKey))
                    {
                        // ImportAsync gives null on success or Tally's error text, and that result
                        // is what ReportAsync sends back.
                        var error = await Tally().ImportAsync(company.Name, voucher);
                        await api.ReportAsync(link.ApiKey, id, error);
                        var what = $"{voucher.Type} {voucher.Number} of {voucher.Date}";
                        if (error == null) Note("ok", $"{company.Name}: {what} from Cashflow OS created in Tally.");
                        else Note("error", $"{company.Name}: Tally rejected {what} from Cashflow OS. {error}");
                    }
                }
                catch (ApiException e) { _log($"{Files.Now()} ERROR vouchers for {company.Name}: {e.Message}"); }
                catch (TallyException e) { _log($"{Files.Now()} ERROR vouchers for {company.Name}: {e.Message}"); }
            }
        }

        // ---------------------------------------------------------------- linking

        /// <summary>Links an open company to a Cashflow OS company, then syncs it.</summary>
        public async Task ConnectAsync(string key, LinkTarget target)
        {
            var company = TallyCompanies.FirstOrDefault(c => c.Key == key)
                ?? throw new InvalidOperationException("That company is no longer open in Tally.");
            // Goes through Account.CallAsync, so an account that is signed out, or answers 401,
            // raises AccountException. An existing link for this key is replaced below.
            var (tenant, apiKey) = await Account.CallAsync(token => Cloud.Api.LinkAsync(token, target, company));
            lock (Cloud.Links)
                Cloud.Links[key] = new Link { TallyName = company.Name, TenantId = tenant.Id, TenantName = tenant.Name, ApiKey = apiKey };
            Cloud.Save();
            Note("ok", $"{company.Name} connected to {tenant.Name} in Cashflow OS.");
            // The sync is queued, not awaited.
            RequestSync(key);
        }

        /// <summary>Every open company not yet linked, with the suggested tenant (null = a new one).</summary>
        public async Task<List<(Company, LinkTarget, Tenant)>> PlanConnectAllAsync()
        {
            // force refetches, so recently created tenants are offered.
            var tenants = await Account.LinkableCompaniesAsync(force: true);
            // Only links holding a key count as linked, so refused links are skipped too.
            return TallyCompanies.Where(c => !Cloud.View(c.Key).Linked).Select(c =>
            {
                var tenant = CloudLinks.Suggest(c, tenants);
                // With no suggested tenant, the target is a new Cashflow OS company built from the
                // Tally company.
                return (c, tenant != null ? LinkTarget.Existing(tenant.Id) : LinkTarget.New(c), tenant);
            }).ToList();
        }

        /// <summary>Connects each; one failure does not stop the others. Error null = connected.</summary>
        public async Task<List<(string Key, string Error)>> ConnectAllAsync(List<(Company, LinkTarget, Tenant)> plan)
        {
            var results = new List<(string Key, string Error)>();
            // Companies are connected one after another, in plan order.
            foreach (var (company, target, _) in plan)
            {
                // An AccountException escapes and stops the rest, since every later call would
                // fail the same way. Other failures are recorded per company.
                try
                {
                    await ConnectAsync(company.Key, target);
                    results.Add((company.Key, null));
                }
                catch (Exception e) when (!(e is AccountException)) { results.Add((company.Key, e.Message)); }
            }
            return results;
        }
    }
}
