/*
 * Tests LocalServer, which takes the first usable port from a list. FindRunningAsync looks for a
 * running server on the same list and returns its loopback URL, or null once the server is
 * disposed. PostAsync to /api/show and /api/quit raises OnShow and OnQuit. A port already held by
 * another program is passed over when starting, and is not reported as the server.
 */
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace TallyConnector.Core.Tests
{
    public class LocalServerTests
    {
        /// <summary>
        /// Both listeners are started before either is stopped, so the OS hands out two different
        /// ports, which are then released for the test to use.
        /// </summary>
        private static int[] FreePorts()
        {
            var listeners = new[] { new TcpListener(IPAddress.Loopback, 0), new TcpListener(IPAddress.Loopback, 0) };
            var ports = new int[2];
            for (var i = 0; i < 2; i++)
            {
                listeners[i].Start();
                ports[i] = ((IPEndPoint)listeners[i].LocalEndpoint).Port;
            }
            foreach (var l in listeners) l.Stop();
            return ports;
        }

        [Fact]
        public async Task ARunningServerIsFoundAndShownAndQuitUntilDisposed()
        {
            var ports = FreePorts();
            bool shown = false, quit = false;
            // With both ports free, the server takes ports[0], which is the URL FindRunningAsync
            // is expected to return.
            var server = LocalServer.Start(ports);
            server.OnShow += () => shown = true;
            server.OnQuit += () => quit = true;

            var url = await LocalServer.FindRunningAsync(ports);
            Assert.Equal("http://127.0.0.1:" + ports[0], url);
            await LocalServer.PostAsync(url, "/api/show");
            // The events fire after the answer is sent, so the test polls instead of asserting
            // straight away.
            await World.Until(() => shown);   // raised after the answer
            Assert.False(quit);
            await LocalServer.PostAsync(url, "/api/quit");
            await World.Until(() => quit);

            server.Dispose();
            // Once the server is disposed, nothing on either port answers as the server.
            Assert.Null(await LocalServer.FindRunningAsync(ports));
        }

        [Fact]
        public async Task APortHeldByAnotherProgramIsSkippedAndNotTakenForUs()
        {
            var ports = FreePorts();
            // Another listener holds ports[0]. The server falls back to ports[1], and
            // FindRunningAsync does not mistake the other listener for it.
            var other = new TcpListener(IPAddress.Loopback, ports[0]);
            other.Start();
            try
            {
                using var server = LocalServer.Start(ports);
                Assert.Equal(ports[1], server.Port);
                Assert.Equal("http://127.0.0.1:" + ports[1], await LocalServer.FindRunningAsync(ports));
            }
            finally { other.Stop(); }
        }
    }
}
