// Stand-in for TallyPrime: serves a books file the way TallyPrime's XML interface answers.
using System;
using System.Threading;

namespace TallyStub
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            int port = 9000;
            string books = System.IO.Path.Combine(AppContext.BaseDirectory, "books.xml");
            for (var i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port") port = int.Parse(args[i + 1]);
                else if (args[i] == "--books") books = args[i + 1];
                else { Console.Error.WriteLine("usage: TallyStub [--port N] [--books FILE]"); return 2; }
            }
            using (var server = TallyServer.Start(port, books))
            {
                Console.WriteLine($"TallyPrime stand-in at 127.0.0.1:{server.Port} serving {books}");
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
