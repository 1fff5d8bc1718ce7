/*
 * Covers linking Tally companies to cloud tenants, one at a time or through a connect-all plan.
 * CloudLinks.Suggest picks an existing tenant for a company, or returns null when none fits, and
 * LinkTarget.Existing or LinkTarget.New is then handed to ConnectAsync. Links are read back by a
 * fresh Engine on the same home folder, which shows they are saved. Connecting and planning need a
 * signed-in account, and a failed link inside a batch does not stop the links after it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TallyConnector.Core.Cloud;
using TallyConnector.Core.Tally;
using Xunit;

namespace TallyConnector.Core.Tests
{
    public class LinkTests
    {
        [Fact]
        public async Task ConnectsToTheSuggestedCompanyAndToANewOne()
        {
            using var world = new World();
            var engine = await world.SignedInAsync();
            var tenants = await engine.Account.LinkableCompaniesAsync();
            var sharma = engine.TallyCompanies.Single(c => c.Name == "Sharma Traders");
            var mehta = engine.TallyCompanies.Single(c => c.Name == "Mehta & Sons");
            // The seed has a tenant that matches Sharma Traders, but none that matches Mehta &
            // Sons, so Mehta gets a new tenant below.
            var suggested = CloudLinks.Suggest(sharma, tenants);
            Assert.Equal("Sharma Traders Pvt Ltd", suggested.Name);
            Assert.Null(CloudLinks.Suggest(mehta, tenants));

            await engine.ConnectAsync(sharma.Key, LinkTarget.Existing(suggested.Id));
            await engine.ConnectAsync(mehta.Key, LinkTarget.New(mehta));

            // A new Engine on the same home reads the saved links, including the tenant name taken
            // from the company for a new link.
            var again = new Engine(world.Home, _ => { });
            Assert.Equal(suggested.Id, again.Cloud.Links[sharma.Key].TenantId);
            Assert.Equal("Mehta & Sons", again.Cloud.Links[mehta.Key].TenantName);
            Assert.True(again.Cloud.View(mehta.Key).Linked);
            // The tenant created for Mehta & Sons appears once the list is fetched again with
            // force: true.
            Assert.Contains(await engine.Account.LinkableCompaniesAsync(force: true), t => t.Name == "Mehta & Sons");
        }

        [Fact]
        public async Task ConnectAllPlansOnlyUnlinkedCompaniesAndReportsEachFailure()
        {
            using var world = new World();
            var engine = await world.SignedInAsync();
            var sharma = engine.TallyCompanies.Single(c => c.Name == "Sharma Traders");
            await engine.ConnectAsync(sharma.Key, LinkTarget.New(sharma));

            // Sharma is already linked, so the plan holds only Mehta, with no suggested tenant and
            // a New target built from that company.
            var plan = await engine.PlanConnectAllAsync();
            var (company, target, tenant) = Assert.Single(plan);
            Assert.Equal("Mehta & Sons", company.Name);
            Assert.Null(tenant);
            Assert.Same(company, target.NewFrom);

            // This puts a link to a tenant the account does not own ahead of Mehta. Results come
            // back in plan order, and that failure does not stop Mehta being linked.
            plan.Insert(0, (sharma, LinkTarget.Existing("not-theirs"), null));
            var results = await engine.ConnectAllAsync(plan);
            Assert.Contains("not yours", results[0].Error);
            Assert.Null(results[1].Error);
            Assert.True(engine.Cloud.View(company.Key).Linked);
        }

        [Fact]
        public async Task ConnectingNeedsSignIn()
        {
            using var world = new World();
            var engine = world.Engine();
            await engine.RefreshCompaniesAsync();
            var key = world.Key(engine, "Sharma Traders");
            // Without sign-in, both connecting and planning throw AccountException, and no link is
            // stored.
            await Assert.ThrowsAsync<AccountException>(() => engine.ConnectAsync(key, LinkTarget.Existing("x")));
            await Assert.ThrowsAsync<AccountException>(() => engine.PlanConnectAllAsync());
            Assert.False(engine.Cloud.AnyLinked);
        }

        [Fact]
        public void SuggestPrefersGstinOverNameIgnoringCase()
        {
            // The company's GSTIN is lower-case and the tenant's is upper-case, so a match here
            // shows that case is ignored.
            var company = new Company { Name = "Sharma Traders", Gstin = "27aabcs1234f1z5" };
            var byName = new Tenant { Id = "1", Name = "SHARMA TRADERS" };
            var byGstin = new Tenant { Id = "2", Name = "Other", Gstin = "27AABCS1234F1Z5" };
            Assert.Same(byGstin, CloudLinks.Suggest(company, new List<Tenant> { byName, byGstin }));
            Assert.Same(byName, CloudLinks.Suggest(company, new List<Tenant> { byName }));
            // Empty GSTINs on both sides do not match each other, and the company's name matches
            // no tenant.
            Assert.Null(CloudLinks.Suggest(new Company { Name = "Nobody", Gstin = "" }, new List<Tenant> { byName, new Tenant { Name = "x", Gstin = "" } }));
        }
    }
}
