using System.Net;
using System.Net.Sockets;
using System.Threading;
using Stubs;

namespace Tests
{
    /// <summary>Starts stand-in units in the test process on free loopback ports.</summary>
    static class Units
    {
        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public static int Start(string name, params string[] outlets) => Start(FreePort(), name, outlets);

        public static int Start(int port, string name, params string[] outlets) => Start("127.0.0.1", port, "secret", name, outlets);

        public static int Start(string address, int port, string password, string name, params string[] outlets)
        {
            var server = new UnitServer("admin", password, name, outlets);
            new Thread(() => server.Run(address, port)) { IsBackground = true }.Start();
            Thread.Sleep(200);
            return port;
        }
    }
}
