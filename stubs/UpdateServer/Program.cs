// Stand-in for the update server program: serves one package folder until it is stopped.
using System;
using System.Threading;

namespace UpdateServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 5)
            {
                Console.WriteLine("usage: UpdateServer.exe <http://127.0.0.1:port/> <sessionId> <packageFolder> <version> <entryAssembly>");
                return 2;
            }

            using (new PackageServer(args[0], args[1], args[2], args[3], args[4]))
            {
                Console.WriteLine($"serving {args[2]} as version {args[3]} at {args[0]} for session {args[1]}");
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
