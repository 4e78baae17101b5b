/*
 * Covers the repeating and one-shot forms of SOLNOTECTimer and the accept, receive and reply path
 * of SOLNOTECTcpListener. Counters are shared with timer callbacks through Interlocked and
 * Volatile, and each test polls with short delays until the callback has run.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SOLNOTEC.Support;
using Xunit;

namespace Tests
{
    public class TimerTests
    {
        [Fact(Timeout = 10000)]
        public async Task FiresRepeatsAndStops()
        {
            int count = 0;
            var timer = new SOLNOTECTimer(() => Interlocked.Increment(ref count), 20, true, true);
            while (Volatile.Read(ref count) < 3)
                await Task.Delay(10);
            // After Dispose one tick already under way may still land, so the count may rise by at
            // most one in the next 150 ms.
            timer.Dispose();
            int stopped = Volatile.Read(ref count);
            await Task.Delay(150);
            Assert.InRange(Volatile.Read(ref count), stopped, stopped + 1);
        }

        [Fact(Timeout = 10000)]
        public async Task OnceFiresOnceAndCarriesTheAmbientValue()
        {
            int count = 0;
            object seen = null;
            // The ambient value is set only around construction and cleared before the timer
            // fires, so seeing unit 7 in the callback shows the timer took the value when it was
            // created.
            SOLNOTECPolling.ambient = "unit 7";
            var timer = new SOLNOTECTimer(0.02) { onTimedout = () => { seen = SOLNOTECPolling.ambient; Interlocked.Increment(ref count); } };
            SOLNOTECPolling.ambient = null;
            while (Volatile.Read(ref count) == 0)
                await Task.Delay(10);
            // The extra 100 ms gives any repeat firing time to show up before the count is
            // checked.
            await Task.Delay(100);
            Assert.Equal(1, Volatile.Read(ref count));
            Assert.Equal("unit 7", seen);
            timer.Dispose();
        }
    }

    public class TcpListenerTests
    {
        [Fact(Timeout = 15000)]
        public async Task ClientConnectsSendsAndGetsItsReply()
        {
            var listener = new SOLNOTECTcpListener();
            // Echoes each received chunk back to its sender with re: in front.
            listener.onClientRx = (client, data) => listener.Send(client, Encoding.ASCII.GetBytes("re:" + Encoding.ASCII.GetString(data)));
            int port;
            // Binding port 0 lets the OS pick a free port, which is released again before Link
            // binds it.
            using (var probe = new TcpListener(System.Net.IPAddress.Loopback, 0)) { probe.Start(); port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port; probe.Stop(); }
            Assert.True(listener.Link(port));
            try
            {
                using var client = new TcpClient();
                await client.ConnectAsync("127.0.0.1", port);
                var stream = client.GetStream();
                await stream.WriteAsync(Encoding.ASCII.GetBytes("ping"));
                byte[] buffer = new byte[64];
                int read = await stream.ReadAsync(buffer, 0, buffer.Length);
                Assert.Equal("re:ping", Encoding.ASCII.GetString(buffer, 0, read));
                // clients holds one entry for the connected TcpClient while it is still open;
                // after Dispose, isLinked is false.
                Assert.Single(listener.clients);
            }
            finally { listener.Dispose(); }
            Assert.False(listener.isLinked);
        }
    }
}
