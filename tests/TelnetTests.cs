/*
 * Checks the Telnet client against a small server built on SOLNOTECTcpListener in the same
 * process. The server keeps a three-step state (login, password, shell) for the listener and
 * advances it each time a newline ends a line. It records every raw byte it gets, so tests can
 * inspect what the client negotiated. One test walks through connect, option negotiation, login, a
 * command and disconnect; the other tells the Refused and NoAnswer login outcomes and a failed
 * connect apart.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using SOLNOTEC.Support;
using Xunit;

namespace Tests
{
    public class TelnetTests
    {
        /// <summary>
        /// Telnet command bytes, sent with option 1 to offer and accept that option.
        /// </summary>
        const byte IAC = 0xFF, WILL = 0xFB, DO = 0xFD;

        /// <summary>
        /// A Telnet server on SOLNOTECTcpListener: offers ECHO, asks for a login, answers "$ " to the
        /// right password and re-prompts on a wrong one, then echoes each command. Silent sends nothing.
        /// </summary>
        sealed class Server : IDisposable
        {
            public readonly SOLNOTECTcpListener Listener = new SOLNOTECTcpListener { traceRx = false };
            public readonly List<byte> Received = new List<byte>();
            public readonly int Port = Units.FreePort();
            readonly StringBuilder line = new StringBuilder();
            int step;

            public Server(bool silent, string afterWrongPassword = "Login incorrect\r\nlogin: ")
            {
                Listener.onClientConnected = client => { if (!silent) Send(client, new byte[] { IAC, WILL, 1 }, "banner\r\nlogin: "); };
                Listener.onClientRx = (client, data) =>
                {
                    lock (Received) Received.AddRange(data);
                    // Bytes from 0xF0 up, such as IAC, WILL and DO, are left out of the line text;
                    // a line ends at a newline with its trailing carriage return trimmed.
                    foreach (byte b in data.Where(b => b < 0xF0))
                    {
                        if (b != '\n') { line.Append((char)b); continue; }
                        string text = line.ToString().TrimEnd('\r');
                        line.Clear();
                        if (silent) continue;
                        // Step 0 answers any line with the password prompt; step 1 either logs in
                        // on secret or falls back to step 0 after sending afterWrongPassword; step
                        // 2 echoes each command before a fresh $ prompt.
                        if (step == 0) { step = 1; Send(client, null, "Password: "); }
                        else if (step == 1 && text == "secret") { step = 2; Send(client, null, "Welcome\r\n$ "); }
                        else if (step == 1) { step = 0; Send(client, null, afterWrongPassword); }
                        else Send(client, null, "you said " + text + "\r\n$ ");
                    }
                };
                Listener.Link(Port);
            }

            void Send(IPEndPoint client, byte[] options, string text) =>
                Listener.Send(client, (options ?? new byte[0]).Concat(Encoding.ASCII.GetBytes(text)).ToArray());

            public void Dispose() { Listener.Dispose(); }
        }

        [Fact(Timeout = 30000)]
        public async Task ConnectsNegotiatesLogsInAndRunsACommand()
        {
            await Task.Yield();
            using var server = new Server(false);
            using var telnet = new SOLNOTECTelnet();
            var trace = new List<string>();
            telnet.setConsole(line => { lock (trace) trace.Add(line); });
            Assert.True(telnet.Connect("127.0.0.1", server.Port, 5));
            // The prompt is a regular expression, so the dollar sign is escaped; the trace must
            // never show the password text.
            Assert.Equal(SOLNOTECTelnetLogin.LoggedIn, telnet.Login("admin", "secret", @"\$ ", 5000));
            lock (trace) Assert.DoesNotContain(trace, line => line.Contains("secret"));
            // The client's first bytes must be its DO answer to the server's WILL offer for the
            // same option, sent before any login text.
            lock (server.Received) Assert.Equal(new byte[] { IAC, DO, 1 }, server.Received.Take(3));
            Assert.True(telnet.Write("show outlets"));
            Assert.EndsWith("you said show outlets", telnet.Expect("you said [a-z ]+", 5000));
            telnet.Disconnect();
            Assert.False(telnet.isConnected);
            // After Disconnect the client reports itself unconnected and Expect yields null.
            Assert.Null(telnet.Expect("anything", 5000));
        }

        [Fact(Timeout = 30000)]
        public async Task LoginTellsRefusedFromNoAnswer()
        {
            await Task.Yield();
            using (var server = new Server(false))
            using (var telnet = new SOLNOTECTelnet())
            {
                Assert.True(telnet.Connect("127.0.0.1", server.Port, 5));
                // A re-prompted login and a plain refusal line both count as Refused, while a
                // server that never writes gives NoAnswer once the 500 timeout passes.
                Assert.Equal(SOLNOTECTelnetLogin.Refused, telnet.Login("admin", "wrong", @"\$ ", 5000));
            }
            using (var server = new Server(false, "Connection refused\r\n"))
            using (var telnet = new SOLNOTECTelnet())
            {
                Assert.True(telnet.Connect("127.0.0.1", server.Port, 5));
                Assert.Equal(SOLNOTECTelnetLogin.Refused, telnet.Login("admin", "wrong", @"\$ ", 5000));
            }
            using (var server = new Server(true))
            using (var telnet = new SOLNOTECTelnet())
            {
                Assert.True(telnet.Connect("127.0.0.1", server.Port, 5));
                Assert.Equal(SOLNOTECTelnetLogin.NoAnswer, telnet.Login("admin", "secret", @"\$ ", 500));
            }
            // A port just released by FreePort has no listener, so Connect returns false.
            using (var telnet = new SOLNOTECTelnet())
                Assert.False(telnet.Connect("127.0.0.1", Units.FreePort(), 2));
        }
    }
}
