/*
 * The stand-in servers' entry point: the first argument names the stand-in to start.
 */
using System;
using System.Linq;
using System.Threading;

namespace Stubs
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            switch (args.FirstOrDefault())
            {
                case "unit" when args.Length >= 5:
                    string[] at = args[1].Split(':');
                    new UnitServer(args[2], args[3], args[4], args.Skip(5)).Run(at.Length > 1 ? at[0] : "127.0.0.1", int.Parse(at[^1]));
                    return 0;
                case "mdns" when args.Length >= 4:
                    new MdnsResponder(args[2], args.Skip(3)).Run(int.Parse(args[1]));
                    return 0;
                case "rocketmq" when args.Length >= 3:
                    bool acl = args.Length >= 5 && args[3] == "--acl";
                    var broker = new RocketMQServer(args[2], acl ? args[4] : null);
                    foreach (string message in args.Skip(acl ? 5 : 3)) broker.Add(message);
                    new Thread(() => { for (string line; (line = Console.ReadLine()) != null;) broker.Add(line); }) { IsBackground = true }.Start();
                    broker.Run(int.Parse(args[1]));
                    return 0;
            }
            Console.Error.WriteLine("usage: unit [<address>:]<port> <user> <password> <unit name> <outlet name>=<0|1> ...");
            Console.Error.WriteLine("       mdns <udp port> <service type>[,<service type>...] <host>=<address>:<port> ...");
            Console.Error.WriteLine("       rocketmq <port> <topic> [--acl <access key>:<secret key>] [<tags>:<keys>:<body> ...]");
            return 2;
        }
    }
}
