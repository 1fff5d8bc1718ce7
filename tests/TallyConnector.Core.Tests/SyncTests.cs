using System;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using TallyConnector.Core.Cloud;
using TallyConnector.Core.Tally;
using Xunit;

namespace TallyConnector.Core.Tests
{
    public class SyncTests
    {
        /// <summary>
        /// Returns the world undisposed, so each caller takes ownership of it with a using
        /// statement. The first sync has already finished when it returns.
        /// </summary>
        private static async Task<(World, Engine, string Key, string TenantId)> LinkedAsync()
        {
            var world = new World();
            var engine = await world.SignedInAsync();
            var key = world.Key(engine, "Sharma Traders");
            await engine.ConnectAsync(key, LinkTarget.New(engine.TallyCompanies.Single(c => c.Key == key)));
            await Synced(engine);
            return (world, engine, key, engine.Cloud.Links[key].TenantId);
        }

        /// <summary>
        /// Polls until no sync is running. Tests call it after every RequestSync or ConnectAsync,
        /// which start a sync without waiting for it to finish.
        /// </summary>
        private static Task Synced(Engine engine) => World.Until(() => !engine.SyncRunning);

        private static Task<JObject> Uploads(World world, string tenantId) => world.GetAsync("panel/uploads?tenantId=" + tenantId);

        // A voucher dated today: only this month's books change.
        private static Task<string> AddVoucherToday(World world) =>
            new TallyClient("127.0.0.1", world.Tally.Port).ImportAsync("Sharma Traders", new Voucher
            {
                Date = DateTime.Today.ToString("yyyy-MM-dd"), Type = "Receipt", Number = "R-99",
                Entries = { new Entry { Ledger = "Cash", Amount = -500 }, new Entry { Ledger = "Patel Distributors", Amount = 500 } },
            });

        [Fact]
        public async Task SyncSendsMastersAndEveryMonthThenOnlyWhatChanged()
        {
            var (world, engine, key, tenantId) = await LinkedAsync();
            using var _ = world;

            var uploads = await Uploads(world, tenantId);
            var months = (JObject)uploads["months"];
            var expected = Enumerable.Range(0, 240).Select(i => new DateTime(2026, 4, 1).AddMonths(i)).TakeWhile(m => m <= DateTime.Today)
                .ToDictionary(m => m.ToString("yyyy-MM"), m => XDocument.Load("books.xml").Descendants("COMPANY").First().Elements("VOUCHER")
                    .Count(v => ((string)v.Attribute("DATE")).StartsWith(m.ToString("yyyyMM"))));
            Assert.Equal(expected, months.Properties().ToDictionary(p => p.Name, p => (int)p.Value));
            Assert.Equal(12, ((JArray)uploads["masters"]).Count);
            var row = engine.Companies().Single(r => r.Key == key);
            Assert.Equal(expected.Values.Sum(), row.LastSync.Vouchers);
            Assert.Null(row.LastError);
            Assert.Equal(0, row.Cloud.PendingMonths);
            Assert.False(row.Cloud.PendingMasters);
            Assert.NotNull(row.Cloud.LastUploadAt);
            Assert.Equal("", engine.SyncLine);

            // Syncing again with nothing changed adds no upload to the count.
            engine.RequestSync(key);
            await Synced(engine);
            Assert.Equal((int)uploads["uploads"], (int)(await Uploads(world, tenantId))["uploads"]);

            // ImportAsync returns null when Tally accepts the voucher.
            Assert.Null(await AddVoucherToday(world));
            engine.RequestSync(key);
            await Synced(engine);
            var after = await Uploads(world, tenantId);
            // The new voucher causes exactly one upload, and this month's count grows by one.
            Assert.Equal((int)uploads["uploads"] + 1, (int)after["uploads"]);
            Assert.Equal(expected[DateTime.Today.ToString("yyyy-MM")] + 1, (int)after["months"][DateTime.Today.ToString("yyyy-MM")]);
        }

        [Fact]
        public async Task ARevokedKeyMarksTheLinkRefusedAndKeepsTheMonthPendingUntilReconnected()
        {
            var (world, engine, key, tenantId) = await LinkedAsync();
            using var _ = world;
            await world.PostAsync("panel/revoke", new JObject { ["tenantId"] = tenantId });
            await AddVoucherToday(world);

            engine.RequestSync(key);
            await Synced(engine);
            var view = engine.Cloud.View(key);
            Assert.True(view.Refused);
            // The month holding the new voucher stays pending, and ShouldSync reports false while
            // the link is refused.
            Assert.Equal(1, view.PendingMonths);
            Assert.False(engine.ShouldSync(key));
            Assert.Contains(engine.Log, e => e.Level == "error" && e.Text.Contains("refused"));

            // Reconnecting to the same tenant clears the refusal, and the sync that follows sends
            // the pending month.
            await engine.ConnectAsync(key, LinkTarget.Existing(tenantId));
            await Synced(engine);
            Assert.False(engine.Cloud.View(key).Refused);
            Assert.Equal(0, engine.Cloud.View(key).PendingMonths);
        }

        [Fact]
        public async Task AFailedSendKeepsTheDataPendingAndSendAgainSendsIt()
        {
            var (world, engine, key, tenantId) = await LinkedAsync();
            using var _ = world;
            await AddVoucherToday(world);

            // This address points the engine at a server where the send fails, so the changed
            // month stays pending with an error.
            engine.SaveSettings(s => s.CashflowServer = "http://127.0.0.1:1");
            engine.RequestSync(key);
            await Synced(engine);
            Assert.NotNull(engine.Cloud.View(key).LastError);
            Assert.Equal(1, engine.Cloud.View(key).PendingMonths);

            engine.SaveSettings(s => s.CashflowServer = world.Cloud.Url);
            // Once the address is good again, RequestUpload sends what was left pending.
            engine.RequestUpload(key);
            await Synced(engine);
            Assert.Null(engine.Cloud.View(key).LastError);
            Assert.Equal(0, engine.Cloud.View(key).PendingMonths);
        }

        [Fact]
        public async Task SyncAllSkipsAPausedCompany()
        {
            var (world, engine, key, tenantId) = await LinkedAsync();
            using var _ = world;
            var before = (string)engine.Companies().Single(r => r.Key == key).LastSync.At;

            engine.SetPaused(key, true);
            // With no key, RequestSync covers every company. The only linked one is paused, so no
            // sync is running right after the call.
            engine.RequestSync();
            Assert.False(engine.SyncRunning);
            Assert.True(engine.Companies().Single(r => r.Key == key).Paused);

            engine.SetPaused(key, false);
            engine.RequestSync();
            // Either the row already shows as syncing or a sync is running, depending on how
            // quickly the work started.
            Assert.True(engine.Companies().Single(r => r.Key == key).Syncing || engine.SyncRunning);
            await Synced(engine);
            Assert.NotEqual(before, engine.Companies().Single(r => r.Key == key).LastSync.At);
        }

        [Fact]
        public async Task TheLoopSyncsEverythingOnceTheIntervalHasPassed()
        {
            var (world, engine, key, tenantId) = await LinkedAsync();
            using var _ = world;
            var before = engine.Companies().Single(r => r.Key == key).LastSync.At;
            // The last automatic sync is set to 61 minutes ago against a 60-minute interval, so it
            // is already due when the loop starts.
            var due = DateTime.UtcNow.AddMinutes(-61).ToString("o");
            engine.SaveSettings(s => { s.SyncEveryMin = 60; s.LastAutoSyncAt = due; });

            engine.Start();
            await World.Until(() => engine.Companies().Single(r => r.Key == key).LastSync.At != before);
            // A fresh Engine reads a different LastAutoSyncAt, which shows the loop saved a new
            // time after syncing.
            Assert.NotEqual(due, new Engine(world.Home, l => { }).Settings.LastAutoSyncAt);
        }
    }
}
