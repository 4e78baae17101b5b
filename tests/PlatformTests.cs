/*
 * Drives the platform host end to end against three units running in this process: it pairs them
 * from one set of settings, switches an outlet by command and checks the update lines the host
 * reports. A wrong password must be rejected first. The right one must then pair all three units,
 * one of them reached over https. Reapplying the settings with native power on must turn every
 * paired device into the model type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Example;
using SOLNOTEC.SDK.Platform;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Tests in the mdns collection never run in parallel with each other, which matters because
    /// SOLNOTEC_MDNS is a process-wide environment variable.
    /// </summary>
    [Collection("mdns")]
    public class PlatformTests
    {
        static Dictionary<string, string> Settings(string units, string password, bool native) => new Dictionary<string, string>
        {
            ["Devices to Show"] = units, ["Username"] = "admin", ["Password"] = password,
            ["Polling seconds"] = "30", ["Native power"] = native ? "true" : "false",
        };

        /// <summary>
        /// Polls every 50 ms with no limit of its own; the Fact timeout of 60 seconds ends a wait
        /// that never succeeds.
        /// </summary>
        static async Task Until(Func<bool> condition)
        {
            while (!condition()) await Task.Delay(50);
        }

        [Fact(Timeout = 60000)]
        public async Task PairsBothUnitsAndSwitchesAnOutletThroughTheHost()
        {
            Folders.Use();
            Environment.SetEnvironmentVariable("SOLNOTEC_MDNS", "127.0.0.1:" + Units.FreePort());
            int a = Units.Start("Rack A", "Lamp=1", "Fan=1"), b = Units.Start("Rack B", "Heater=0");
            int c = Units.Start("127.0.0.2", Units.FreePort(), "secret", "Rack C", "Printer=1");
            var lines = new List<string>();
            // The host's line callback and the waits below both touch lines, so every access takes
            // the same lock.
            using var host = new Host(line => { lock (lines) lines.Add(line); });
            string units = "127.0.0.1:" + a + ";localhost:" + b + ";https://127.0.0.2:" + Units.StartTls("127.0.0.2", c);

            Assert.NotEmpty(host.Apply(Settings(units, "wrong", false)));
            Assert.Empty(host.Apply(Settings(units, "secret", false)));
            await Until(() => host.Platform.PairedDevices.Count == 3);
            var rackA = host.Platform.PairedDevices.OfType<CPLLCSDKPairedListRelays>().Single(t => t.device.Name == "Rack A");
            Assert.Equal(new[] { "Lamp", "Fan" }, rackA.Names.Take(2));

            // Without a unit name the command is rejected; outlet numbers are 1-based, so 2 on
            // Rack A is Fan, which is Relays[1].
            Assert.False(host.Command("off 2"));
            Assert.True(host.Command("off 2 Rack A"));
            await Until(() => { lock (lines) return lines.Any(l => l.StartsWith("update \"Rack A\"") && l.Contains("2 Fan off")); });
            Assert.False(rackA.Relays[1].isOn);

            host.Apply(Settings(units, "secret", true));
            await Until(() => host.Platform.PairedDevices.All(t => t is CPLLCSDKPairedModel));
            Assert.True(host.Command("on 1 Rack B"));
            await Until(() => { lock (lines) return lines.Any(l => l.StartsWith("update \"Rack B\"") && l.Contains("1 Heater on")); });
        }
    }
}
