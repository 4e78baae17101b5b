/*
 * The two tiles that a platform pairs with the host: a list of relay rows, each a switchable
 * output with a name, and a device model (a power controller with its banks).
 */
namespace SOLNOTEC.SDK.Platform
{
    using System;
    using System.Collections.Generic;

    using SOLNOTEC.BaseClass;
    using SOLNOTEC.SDK.Definitions;
    using SOLNOTEC.SDK.Platform.Interfaces;

    public class CPLLCSDKPairedListRelays : IPlatformExtension
    {
        private readonly CPLLCSDKPlatform owner;
        private readonly SOLNOTECRelayDevice[] relays;
        private readonly string[] names;
        private readonly Action<int, bool> onSwitch;

        /// <summary>
        /// rows slots, each empty until setRelay fills it; with onSwitch null a press switches the
        /// slot's relay itself. With namesFromDevice false the rows keep their item-numbered names.
        /// </summary>
        public CPLLCSDKPairedListRelays(CPLLCSDKPlatform owner, SOLNOTECBaseDevice device, string item, int rows, string technology, Action<int, bool> onSwitch, bool namesFromDevice)
        {
            this.owner = owner;
            this.device = device;
            this.onSwitch = onSwitch;
            Item = item;
            Technology = technology;
            NamesFromDevice = namesFromDevice;
            relays = new SOLNOTECRelayDevice[rows];
            names = new string[rows];
            for (int i = 0; i < rows; i++) names[i] = item + " " + (i + 1);
        }

        public SOLNOTECBaseDevice device { get; }
        public DeviceUxCategory category => DeviceUxCategory.PowerController;
        public string Item { get; }
        public string Technology { get; }
        public bool NamesFromDevice { get; }
        /// <summary>The row names as the host shows them, refreshed by refreshNames.</summary>
        public IReadOnlyList<string> Names { get; private set; } = new string[0];
        public IReadOnlyList<SOLNOTECRelayDevice> Relays => relays;

        public void setRelay(int slot, SOLNOTECRelayDevice relay)
        {
            lock (relays) relays[slot] = relay;
        }

        /// <summary>True when the slot's name changed.</summary>
        public bool setDeviceName(int slot, string name)
        {
            if (!NamesFromDevice || string.IsNullOrEmpty(name)) return false;
            lock (relays)
            {
                if (names[slot] == name) return false;
                names[slot] = name;
                return true;
            }
        }

        public void refreshNames()
        {
            lock (relays) Names = (string[])names.Clone();
        }

        /// <summary>The host's press on a row: switches its relay on or off.</summary>
        public void press(int slot, bool on)
        {
            owner.onConsole?.Invoke(nameof(press) + ' ' + slot + ' ' + on);
            SOLNOTECRelayDevice relay;
            lock (relays) relay = slot >= 0 && slot < relays.Length ? relays[slot] : null;
            if (onSwitch != null) onSwitch(slot, on);
            else if (relay == null) return;
            else if (on) relay.setClose();
            else relay.setOpen();
        }
    }

    public class CPLLCSDKPairedModel : IPlatformExtension
    {
        private readonly Func<string, SOLNOTECBaseDevice> lookup;

        /// <summary>lookup finds the device model, or one of its parts, by id.</summary>
        public CPLLCSDKPairedModel(CPLLCSDKPlatform owner, SOLNOTECBaseDevice model, DeviceUxCategory category, Func<string, SOLNOTECBaseDevice> lookup, string technology)
        {
            device = model;
            this.category = category;
            this.lookup = lookup;
            Technology = technology;
        }

        public SOLNOTECBaseDevice device { get; }
        public DeviceUxCategory category { get; }
        public string Technology { get; }

        public SOLNOTECBaseDevice find(string id) => lookup(id);
    }
}
