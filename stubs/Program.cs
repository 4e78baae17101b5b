/*
 * The stand-in servers' entry point: the first argument names the stand-in to start.
 */
using System;
using System.Linq;

namespace Stubs
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            switch (args.FirstOrDefault())
            {
                case "unit" when args.Length >= 5:
                    new UnitServer(args[2], args[3], args[4], args.Skip(5)).Run(int.Parse(args[1]));
                    return 0;
            }
            Console.Error.WriteLine("usage: unit <port> <user> <password> <unit name> <outlet name>=<0|1> ...");
            return 2;
        }
    }
}
