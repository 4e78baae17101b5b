using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using SOLNOTEC;
using SOLNOTEC.Devices;
using SOLNOTEC.Support;
using Stubs;
using Xunit;

namespace Tests
{
    [Collection("mdns")]
    public class FinderTests
    {
        /// <summary>Starts a stand-in responder for the finder's service types and points the driver at it.</summary>
        static void Responder(params string[] hosts)
        {
            // Binding to port 0 lets the OS choose a free port. The socket is then released so
            // that the responder can bind that port itself.
            var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            int port = ((IPEndPoint)udp.Client.LocalEndPoint).Port;
            udp.Dispose();
            var responder = new MdnsResponder(c.sn(1257632724) + "," + c.sn(1257632372), hosts);
            new Thread(() => responder.Run(port)) { IsBackground = true }.Start();
            // This pause gives the responder thread time to bind before the driver sends its first
            // query.
            Thread.Sleep(200);
            Environment.SetEnvironmentVariable("SOLNOTEC_MDNS", "127.0.0.1:" + port);
        }

        [Fact(Timeout = 60000)]
        public async Task FindsTheUnitsAndReportsARefusedOne()
        {
            int a = Units.Start("Rack A", "Lamp=1"), b = Units.Start("127.0.0.2", Units.FreePort(), "other", "Rack B", "Heater=0");
            Responder(c.sn(1257632276) + "a=127.0.0.1:" + a, c.sn(1257632276) + "b=127.0.0.2:" + b);
            await Task.Yield();
            var finder = new SOLNOTECMibeTecFinder { seconds = 6 };
            var watch = System.Diagnostics.Stopwatch.StartNew();
            var found = finder.Find("admin", "secret").OrderBy(f => f.Address).ToList();
            // One browse for the hosts, then each host's two lookups together in one more (not 6 + 6 + 6 s).
            Assert.InRange(watch.Elapsed.TotalSeconds, 0, 15);
            Assert.Equal(2, found.Count);
            Assert.Equal(("127.0.0.1", a, "MibeTec stand-in", false), (found[0].Address, found[0].Port, found[0].Model, found[0].LoginRefused));
            Assert.NotEmpty(found[0].MAC);
            Assert.Equal(("127.0.0.2", true, ""), (found[1].Address, found[1].LoginRefused, found[1].Model));
            // A blank user name makes Find return nothing.
            Assert.Empty(finder.Find(" ", "secret"));
        }

        [Fact(Timeout = 30000)]
        public async Task BrowseReadsPtrSrvAndARecordsOfTheAskedTypeOnly()
        {
            Responder("unit1=127.0.0.1:8081", "unit2=127.0.0.3:80");
            await Task.Yield();
            using var mdns = new SOLNOTECMdns();
            var services = mdns.Browse(c.sn(1257632372), 1).OrderBy(s => s.Name).ToList();
            Assert.Equal(new[] { "unit1", "unit2" }, services.Select(s => s.Name));
            Assert.Equal(("unit1.local", "127.0.0.1", 8081), (services[0].Host, services[0].Address, services[0].Port));
            Assert.Equal(("127.0.0.3", 80), (services[1].Address, services[1].Port));
            // A service type the responder does not announce gives an empty list, even though the
            // responder is running.
            Assert.Empty(mdns.Browse("_other._tcp", 1));
        }
    }
}
