/*
 * STAND-IN for the units' mDNS announcements on the network: a responder on a UDP port of
 * 127.0.0.1 that answers a PTR query for any of the service types given on its command line with
 * one instance per host given, each with its SRV (host name and port) and A (address) record.
 * The driver sends its queries here when its SOLNOTEC_MDNS setting names this address and port.
 *   dotnet run --project stubs -- mdns <udp port> <service type>[,<service type>...] <host>=<address>:<port> ...
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Makaretu.Dns;

namespace Stubs
{
    public class MdnsResponder
    {
        readonly List<string> types;
        readonly List<(string host, IPAddress address, ushort port)> hosts = new List<(string, IPAddress, ushort)>();

        public MdnsResponder(string serviceTypes, IEnumerable<string> hostArgs)
        {
            types = serviceTypes.Split(',').Select(t => t.TrimEnd('.').EndsWith(".local") ? t.TrimEnd('.') : t.TrimEnd('.') + ".local").ToList();
            foreach (string arg in hostArgs)
            {
                string[] pair = arg.Split('=');
                int colon = pair[1].LastIndexOf(':');
                hosts.Add((pair[0], IPAddress.Parse(pair[1].Substring(0, colon)), ushort.Parse(pair[1].Substring(colon + 1))));
            }
        }

        public void Run(int port)
        {
            using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
            Console.WriteLine("mdns on 127.0.0.1:" + port + " for " + string.Join(", ", types) + ": " + string.Join(", ", hosts.Select(h => h.host)));
            while (true)
            {
                IPEndPoint from = null;
                byte[] data = udp.Receive(ref from);
                try
                {
                    var query = new Message();
                    query.Read(data, 0, data.Length);
                    Message answer = Answer(query);
                    if (answer == null) continue;
                    byte[] reply = answer.ToByteArray();
                    udp.Send(reply, reply.Length, from);
                }
                catch (Exception e) { Console.WriteLine("query skipped: " + e.Message); }
            }
        }

        public Message Answer(Message query)
        {
            var answer = new Message { Id = query.Id, QR = true, AA = true };
            foreach (Question question in query.Questions.Where(q => q.Type == DnsType.PTR))
            {
                string type = types.FirstOrDefault(t => new DomainName(t) == question.Name);
                if (type == null) continue;
                foreach (var (host, address, port) in hosts)
                {
                    var instance = new DomainName(host + "." + type);
                    var target = new DomainName(host + ".local");
                    answer.Answers.Add(new PTRRecord { Name = new DomainName(type), DomainName = instance });
                    answer.AdditionalRecords.Add(new SRVRecord { Name = instance, Target = target, Port = port });
                    answer.AdditionalRecords.Add(new ARecord { Name = target, Address = address });
                }
            }
            Console.WriteLine("query " + string.Join(", ", query.Questions.Select(q => q.Name)) + ": " + answer.Answers.Count + " answers");
            return answer.Answers.Count == 0 ? null : answer;
        }
    }
}
