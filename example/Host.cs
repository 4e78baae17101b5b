/*
 * The host's side of the driver, as the control system's device-driver host would do it: it
 * creates the Platform, applies the user's settings, keeps the paired devices, prints them and
 * their updates, and presses their buttons.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.SDK;
using SOLNOTEC.BaseClass;
using SOLNOTEC.BaseClass.EntityModel;
using SOLNOTEC.SDK.MibeTec.Platform;
using SOLNOTEC.SDK.Platform;
using SOLNOTEC.SDK.Platform.Interfaces;

namespace Example
{
    public class Host : IDisposable
    {
        public readonly Platform Platform;
        private readonly Action<string> print;
        private Dictionary<string, string> settings = new Dictionary<string, string>();

        public Host(Action<string> print)
        {
            this.print = print;
            Platform = new Platform(new DriverControllerCreationArgs(), new DriverImplementationResources());
            Platform.Paired = tile => print("paired " + Describe(tile.device));
            Platform.Updated = device => print("update " + Describe(device));
            Platform.Error = message => print("error " + message);
        }

        /// <summary>Applies the settings, as the host does when the user saves them, and prints the setting errors.</summary>
        public Dictionary<string, string> Apply(Dictionary<string, string> values)
        {
            settings = values;
            Dictionary<string, string> errors = Platform.applySettings(values);
            foreach (KeyValuePair<string, string> error in errors)
                print("setting error: " + error.Key + ": " + error.Value);
            return errors;
        }

        /// <summary>
        /// on N, off N, toggle N, cycle N [device name or id], apply. Returns false for a command it
        /// could not carry out.
        /// </summary>
        public bool Command(string line)
        {
            string[] words = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 1 && words[0] == "apply") { Apply(settings); return true; }
            if (words.Length < 2 || !int.TryParse(words[1], out int number)) { print("commands: on|off|toggle|cycle N [device], apply, quit"); return false; }
            List<IPlatformExtension> tiles = Platform.PairedDevices
                .Where(t => words.Length < 3 || t.device.Name == words[2] || t.device.ID == words[2]).ToList();
            if (tiles.Count != 1) { print(tiles.Count == 0 ? "no such device" : "name the device: " + string.Join(", ", tiles.Select(t => t.device.Name))); return false; }
            if (tiles[0] is CPLLCSDKPairedListRelays list)
            {
                SOLNOTECRelayDevice relay = number >= 1 && number <= list.Relays.Count ? list.Relays[number - 1] : null;
                if (relay == null || !new[] { "on", "off", "toggle" }.Contains(words[0])) { print("no " + words[0] + " for row " + number); return false; }
                list.press(number - 1, words[0] == "on" || (words[0] == "toggle" && !relay.isOn));
                return true;
            }
            SOLNOTECPowerBank bank = tiles[0].device.Capabilities.powerBankContainer.banks
                .FirstOrDefault(b => b.Capabilities.deviceComponentLabel.number == number)?.Capabilities.powerBank;
            Action press = words[0] switch { "on" => bank?.onOn, "off" => bank?.onOff, "toggle" => bank?.onToggle, "cycle" => bank?.onCyclePower, _ => null };
            if (press == null) { print("no " + words[0] + " for bank " + number); return false; }
            press();
            return true;
        }

        /// <summary>The device with its outlets: banks of a power controller, or rows of a relay list.</summary>
        public string Describe(SOLNOTECBaseDevice device)
        {
            string outlets;
            IPlatformExtension tile = Platform.PairedDevices.FirstOrDefault(t => t.device.ID == device.ID);
            if (tile is CPLLCSDKPairedListRelays list)
                outlets = string.Join(", ", list.Relays.Select((r, i) => r == null ? null : (i + 1) + " " + (i < list.Names.Count ? list.Names[i] : r.Name) + " " + (r.isOn ? "on" : "off")).Where(s => s != null));
            else
                outlets = string.Join(", ", device.Capabilities.powerBankContainer.banks.Select(b => b.Capabilities.deviceComponentLabel.number + " " + b.Capabilities.deviceComponentLabel.text + " " + (b.Capabilities.powerBank.isOn ? "on" : "off")));
            string kind = tile is CPLLCSDKPairedListRelays ? "relay list" : "power controller";
            return "\"" + device.Name + "\" (" + device.ID + ", " + kind + (device.isAvailable ? "" : ", unavailable") + "): " + outlets;
        }

        public void Dispose() { Platform.Dispose(); }
    }
}
