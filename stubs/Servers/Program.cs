// Starts the server stand-ins on 127.0.0.1: StubServers.exe TSA_PORT TELRETIA_PORT (0 leaves one out).
using System;
using System.Threading;

namespace Stubs.Servers
{
    class Program
    {
        static void Main(string[] args)
        {
            int tsaPort = args.Length > 0 ? int.Parse(args[0]) : 8318;
            int telretiaPort = args.Length > 1 ? int.Parse(args[1]) : 8319;
            if (tsaPort > 0)
            {
                new TimestampAuthority(tsaPort).Start();
                Console.WriteLine("Timestamp authority: http://127.0.0.1:" + tsaPort + "/");
            }
            if (telretiaPort > 0)
            {
                new TelretiaServer(telretiaPort).Start();
                Console.WriteLine("telreTia server: http://127.0.0.1:" + telretiaPort + "/");
            }
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
