/*
 * Checks end to end that vouchers queued on the web panel reach Tally only for a linked company
 * whose writes are allowed. The test signs in and links two companies, then allows writes for one.
 * It queues three vouchers, starts the engine and polls the panel until none of the allowed
 * tenant's vouchers are waiting. It then checks the panel statuses, the engine log and what the
 * Tally server returns.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using TallyConnector.Core.Cloud;
using TallyConnector.Core.Tally;
using Xunit;

namespace TallyConnector.Core.Tests
{
    public class WriteTests
    {
        /// <summary>
        /// Builds a balanced journal: the named ledger takes -750 and Cash +750, so the entries sum
        /// to zero. Its date matches the one-day range queried from Tally later.
        /// </summary>
        private static JObject Voucher(string number, string ledger) => new JObject
        {
            ["date"] = "2026-11-20", ["type"] = "Journal", ["number"] = number, ["narration"] = "From the web panel",
            ["entries"] = new JArray(new JObject { ["ledger"] = ledger, ["amount"] = -750 }, new JObject { ["ledger"] = "Cash", ["amount"] = 750 }),
        };

        [Fact]
        public async Task VouchersFromCashflowOsGoIntoTallyOnlyWhereWritesAreAllowed()
        {
            using var world = new World();
            var engine = await world.SignedInAsync();
            var sharma = engine.TallyCompanies.Single(c => c.Name == "Sharma Traders");
            var mehta = engine.TallyCompanies.Single(c => c.Name == "Mehta & Sons");
            await engine.ConnectAsync(sharma.Key, LinkTarget.New(sharma));
            await engine.ConnectAsync(mehta.Key, LinkTarget.New(mehta));
            // Only Sharma gets writes. Mehta stays linked but read-only, which the final assertion
            // depends on.
            engine.SetAllowWrites(sharma.Key, true);
            string sharmaTenant = engine.Cloud.Links[sharma.Key].TenantId, mehtaTenant = engine.Cloud.Links[mehta.Key].TenantId;
            await world.PostAsync("panel/vouchers", new JObject { ["tenantId"] = sharmaTenant, ["voucher"] = Voucher("J-1", "Rent") });
            await world.PostAsync("panel/vouchers", new JObject { ["tenantId"] = sharmaTenant, ["voucher"] = Voucher("J-2", "Travel") });
            await world.PostAsync("panel/vouchers", new JObject { ["tenantId"] = mehtaTenant, ["voucher"] = Voucher("J-3", "Rent") });

            engine.Start();
            async Task<JArray> Queued(string tenant) => (JArray)(await world.GetAsync("panel/vouchers?tenantId=" + tenant))["vouchers"];
            // Polls every 100 ms while any Sharma voucher is still waiting. The assertion fails
            // the test once 15 seconds have passed.
            for (var end = DateTime.UtcNow.AddSeconds(15); (await Queued(sharmaTenant)).Any(v => (string)v["status"] == "waiting"); await Task.Delay(100))
                Assert.True(DateTime.UtcNow < end, "the vouchers were not written in time");

            var sent = await Queued(sharmaTenant);
            // The indexes assume the panel lists vouchers in posting order: J-1 (Rent) is created
            // and J-2 (Travel) fails, with both its error and an error log entry naming that
            // ledger.
            Assert.Equal("created", (string)sent[0]["status"]);
            Assert.Equal("failed", (string)sent[1]["status"]);
            Assert.Contains("Travel", (string)sent[1]["error"]);
            Assert.Contains(engine.Log, e => e.Level == "error" && e.Text.Contains("Travel"));
            var inTally = await new TallyClient("127.0.0.1", world.Tally.Port).VouchersAsync("Sharma Traders", new DateTime(2026, 11, 20), new DateTime(2026, 11, 20));
            // Exactly one voucher exists for that day, so the failed voucher left nothing in
            // Tally.
            var written = Assert.Single(inTally);
            Assert.Equal("J-1", written.Number);
            Assert.Equal(-750, written.Entries.Single(e => e.Ledger == "Rent").Amount);
            // The same pass looked at Mehta & Sons and left it alone.
            Assert.Equal("waiting", (string)(await Queued(mehtaTenant))[0]["status"]);
        }
    }
}
