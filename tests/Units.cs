/*
 * Starts units and TLS fronts for the tests, each served on a background thread so none keeps the
 * process alive. FreePort supplies ports, the Start overloads fill in defaults down to one full
 * form, and StartTls layers https onto a unit already listening.
 */
using System;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Stubs;

namespace Tests
{
    /// <summary>Starts stand-in units in the test process on free loopback ports.</summary>
    static class Units
    {
        /// <summary>
        /// Port 0 makes the OS assign a free port; it is read from the endpoint and released, so
        /// the caller binds it moments later.
        /// </summary>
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
            // The 200 ms pause gives the server thread time to bind before the caller connects.
            Thread.Sleep(200);
            return port;
        }

        /// <summary>An https front for a unit: TLS with a self-signed certificate on a free port of address, passed on to unitPort.</summary>
        public static int StartTls(string address, int unitPort)
        {
            using var key = RSA.Create(2048);
            // The self-signed certificate is valid from a day before to a day after now, so small
            // clock differences during the run do not matter.
            X509Certificate2 certificate = new CertificateRequest("CN=unit", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
            var listener = new TcpListener(IPAddress.Parse(address), 0);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    // Each accepted client gets its own thread: TLS handshake, a plain TCP
                    // connection to unitPort on the same address, then bytes copied both ways.
                    new Thread(() =>
                    {
                        try
                        {
                            using var tls = new SslStream(client.GetStream());
                            tls.AuthenticateAsServer(certificate);
                            using var unit = new TcpClient(address, unitPort);
                            // Client-to-unit copying runs in the background while unit-to-client
                            // copying blocks this thread until the unit side ends; any exception,
                            // such as a failed handshake, just closes that client.
                            _ = tls.CopyToAsync(unit.GetStream());
                            unit.GetStream().CopyTo(tls);
                        }
                        catch (Exception) { }
                        finally { client.Dispose(); }
                    }) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }
    }
}
