/*
 * Does the host's part for the driver: creates the Platform, applies the settings given on the
 * command line, prints each paired device with its outlets and each update, and carries out the
 * commands typed on standard input (see Host.Command).
 * Without --units no unit is configured and only discovery finds units.
 *   dotnet run --project example -- --units "127.0.0.1:8081;localhost:8082" --user admin
 *       --password secret [--poll 30] [--native true|false]
 */
using System;
using System.Collections.Generic;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var settings = new Dictionary<string, string> { ["Devices to Show"] = "" };
            string[] names = { "--units", "Devices to Show", "--user", "Username", "--password", "Password", "--poll", "Polling seconds", "--native", "Native power" };
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                int at = Array.IndexOf(names, args[i]);
                if (at < 0 || at % 2 != 0) { Console.Error.WriteLine("unknown option " + args[i]); return 2; }
                settings[names[at + 1]] = args[i + 1];
            }
            using var host = new Host(Console.WriteLine);
            host.Apply(settings);
            for (string line = Console.ReadLine(); line != null && line.Trim() != "quit"; line = Console.ReadLine())
                host.Command(line);
            return 0;
        }
    }
}
