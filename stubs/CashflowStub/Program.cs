// Stand-in for the Cashflow OS server: the connector API, in memory.
using System;
using System.IO;
using System.Threading;

namespace CashflowStub
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            int port = 8080;
            string seed = Path.Combine(AppContext.BaseDirectory, "seed.json"), updates = null;
            for (var i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port") port = int.Parse(args[i + 1]);
                else if (args[i] == "--seed") seed = args[i + 1];
                else if (args[i] == "--updates") updates = args[i + 1];
                else { Console.Error.WriteLine("usage: CashflowStub [--port N] [--seed FILE] [--updates DIR]"); return 2; }
            }
            using (var server = CashflowServer.Start(port, seed, updates))
            {
                Console.WriteLine($"Cashflow OS stand-in at {server.Url} (set it in Settings → Server)");
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
