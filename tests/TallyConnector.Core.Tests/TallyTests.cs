using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace TallyConnector.Core.Tests
{
    public class TallyTests
    {
        [Fact]
        public async Task ListsOpenCompaniesWithGstinAndBooksFrom()
        {
            using var world = new World();
            var engine = world.Engine();
            await engine.RefreshCompaniesAsync();

            Assert.True(engine.TallyConnected);
            Assert.Null(engine.TallyError);
            var sharma = engine.Companies().Single(r => r.Name == "Sharma Traders");
            Assert.True(sharma.Open);
            Assert.Equal("27AABCS1234F1Z5", sharma.Gstin);
            // The books-from date is shown as day, short month name and year.
            Assert.Equal("1 Apr 2026", sharma.BooksFrom);
            Assert.Equal("6f1c2a7e-3b4d-4c8a-9e21-5a7b8c9d0e11", sharma.Key);
            Assert.Contains(engine.Companies(), r => r.Name == "Mehta & Sons" && r.Open && string.IsNullOrEmpty(r.Gstin));
        }

        [Fact]
        public async Task NothingListeningSaysWhereItLookedAndKeepsCompaniesSeenBefore()
        {
            using var world = new World();
            // This first refresh, on the same home, records both companies so they are remembered
            // later.
            await world.Engine().RefreshCompaniesAsync();

            // The port is found free and then released, so nothing listens on it when the engine
            // tries.
            var closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            var port = ((IPEndPoint)closed.LocalEndpoint).Port;
            closed.Stop();
            var engine = world.Engine(port);
            await engine.RefreshCompaniesAsync();

            Assert.False(engine.TallyConnected);
            Assert.False(engine.TallyChecking);
            Assert.Contains("127.0.0.1:" + port, engine.TallyError);
            // TallyCompanies is empty because nothing answered, yet Companies() still returns both
            // remembered rows, none of them open.
            Assert.Empty(engine.TallyCompanies);
            var rows = engine.Companies();
            Assert.Equal(new[] { "Mehta & Sons", "Sharma Traders" }, rows.Select(r => r.Name).OrderBy(n => n));
            Assert.All(rows, r => Assert.False(r.Open));
        }
    }
}
