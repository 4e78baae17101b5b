/*
 * STAND-IN for a MibeTec power unit (a device, not rebuilt here): a small HTTP server on 127.0.0.1
 * with basic authentication. GET /api/info gives the unit's identity and its outlets, GET
 * /api/status its status, POST <outlet id>/on or /off switches an outlet and answers true. The
 * outlets are kept in memory from the command line, so a read after a switch shows the change;
 * wrong credentials get 401. /api/status answers under the field names that the driver reads, which
 * are hidden strings (c.sn), whatever their text.
 *   dotnet run --project stubs -- unit [<loopback address>:]<port> <user> <password> <unit name> <outlet name>=<0|1> ...
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Stubs
{
    public class UnitServer
    {
        readonly string user, password, name;
        string mac;
        readonly List<(string name, bool on)> outlets = new List<(string, bool)>();

        public UnitServer(string user, string password, string name, IEnumerable<string> outletArgs)
        {
            this.user = user; this.password = password; this.name = name;
            foreach (string arg in outletArgs)
            {
                string[] pair = arg.Split('=');
                outlets.Add((pair[0], pair.Length > 1 && pair[1] == "1"));
            }
        }

        public static string OutletId(int number) => "/api/outlets/" + number + "/";

        public void Run(string address, int port)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://" + address + ":" + port + "/");
            if (address == "127.0.0.1") listener.Prefixes.Add("http://localhost:" + port + "/");
            listener.Start();
            mac = "02:00:00:00:" + (port >> 8).ToString("x2") + ":" + (port & 255).ToString("x2");
            Console.WriteLine("unit \"" + name + "\" on " + address + ":" + port + " with " + outlets.Count + " outlets");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    int status = 200;
                    string body;
                    lock (outlets) body = Answer(context.Request, ref status);
                    byte[] data = Encoding.UTF8.GetBytes(body);
                    context.Response.StatusCode = status;
                    context.Response.ContentType = "application/json";
                    context.Response.OutputStream.Write(data, 0, data.Length);
                    context.Response.Close();
                }
                catch (Exception e) { Console.WriteLine("request failed: " + e.Message); }
            }
        }

        string Answer(HttpListenerRequest request, ref int status)
        {
            string path = request.Url.AbsolutePath;
            string expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password));
            if (request.Headers["Authorization"] != expected) { status = 401; return "{\"error\":\"unauthorized\"}"; }
            if (request.HttpMethod == "GET" && path == "/api/info") return Info().ToString();
            if (request.HttpMethod == "GET" && path == "/api/status") return Status().ToString();
            for (int i = 0; i < outlets.Count; i++)
            {
                string id = OutletId(i + 1);
                if (request.HttpMethod == "POST" && (path == id + "on" || path == id + "off"))
                {
                    outlets[i] = (outlets[i].name, path.EndsWith("/on"));
                    Console.WriteLine("outlet " + (i + 1) + " " + (outlets[i].on ? "on" : "off"));
                    return "true";
                }
            }
            status = 404;
            return "{\"error\":\"not found\"}";
        }

        JObject Info()
        {
            var list = new JArray();
            for (int i = 0; i < outlets.Count; i++)
                list.Add(new JObject { ["id"] = OutletId(i + 1), ["name"] = outlets[i].name, ["type"] = "outlet", ["present_value"] = outlets[i].on ? 1 : 0 });
            return new JObject
            {
                ["model"] = "MibeTec stand-in",
                ["serial_number"] = "SN-" + name,
                ["firmware_version"] = "1.0",
                ["interfaces"] = new JArray(mac),
                ["devices"] = new JArray(new JObject
                {
                    ["name"] = name,
                    ["environment"] = new JObject { ["voltage"] = 230.0, ["amps"] = 0.5, ["power"] = 115.0 },
                    ["outlets"] = list
                })
            };
        }

        JObject Status() => new JObject
        {
            [SOLNOTEC.c.sn(1257632494)] = SOLNOTEC.c.sn(1257632480),
            [SOLNOTEC.c.sn(1257631297)] = "MibeTec stand-in",
            [SOLNOTEC.c.sn(1257631330)] = new JArray(mac),
        };
    }
}
