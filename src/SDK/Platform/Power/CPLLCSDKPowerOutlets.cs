/*
 * Builds and keeps current one paired entity for a set of outlets supplied through delegates. read
 * pulls the outlet list and caches it, and on first success has makeTile build either a
 * power-controller model with one bank per outlet or a relay list, then registers it with the
 * owning platform. After that, changed pushes one outlet's state and label into whichever form was
 * built, and refresh updates availability and name. Bank commands become send calls on thread-pool
 * threads. Timed power cycles are tracked per circuit in a locked dictionary whose entries are
 * matched by reference, so a newer cycle or a direct on/off command cancels an older one.
 */
namespace SOLNOTEC.SDK.Platform.Power
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;

    using SOLNOTEC.BaseClass;
    using SOLNOTEC.BaseClass.EntityModel;
    using SOLNOTEC.SDK.Definitions;
    using SOLNOTEC.SDK.Platform.Interfaces;
    using SOLNOTEC.Support;

    public class CPLLCSDKPowerOutlets
    {
        /// <summary>
        /// Default cycle delay given to every bank; the bank's own range allows 1 to 300 seconds in
        /// steps of 1.
        /// </summary>
        public const int cCycleSeconds = 5;
        /// <summary>
        /// Maps a circuit number to its running power cycle and is guarded by locking the
        /// dictionary itself; a cycle counts as current only while its entry is the same object
        /// that the cycle's callbacks hold.
        /// </summary>
        private readonly Dictionary<int, activeCycle> cycleTimers = new Dictionary<int, activeCycle>();
        private readonly CPLLCSDKPowerPlatform owner;
        private volatile SOLNOTECBaseDevice listDevice;
        private volatile SOLNOTECPowerControllerDevice powerModel;
        /// <summary>
        /// After makeTile, only one of relays and pc is non-null, and changed and refresh pick the
        /// mode from whichever one is set.
        /// </summary>
        private volatile CPLLCSDKPairedListRelays relays;
        private volatile CPLLCSDKPairedModel pc;
        private volatile bool paired;
        /// <summary>
        /// Holds the last non-empty outlet list from read; it is used in place of a live list that
        /// comes back empty.
        /// </summary>
        private volatile List<SOLNOTECRelayDevice> cachedOutlets = new List<SOLNOTECRelayDevice>();
        /// <summary>
        /// Upper bound for the channel numbers that setRelay accepts; it is set to Rows only when
        /// the relay list is built, so it stays 0 in power-controller mode.
        /// </summary>
        private volatile int maxCircuits;
        private string item = "Relay";
        private int rows = 48;
        private bool useDeviceNames = true;
        private string id;
        private string mfr;

        /// <summary>
        /// Registers itself with owner under id, so a second instance with the same id replaces
        /// this one in the owner's lookup.
        /// </summary>
        public CPLLCSDKPowerOutlets(CPLLCSDKPowerPlatform owner, string id, string manufacturer, Func<IEnumerable<SOLNOTECRelayDevice>> outlets, Action<SOLNOTECRelayDevice, bool> send)
        {
            this.owner = owner;
            Id = id;
            Manufacturer = manufacturer;
            this.outlets = outlets;
            this.send = send;
            owner.register(this);
        }

        public string Id { get => id; private set => id = value; }
        public string Manufacturer { get => mfr; private set => mfr = value; }
        /// <summary>
        /// Delegates the host fills in: outlets supplies the live outlet list and send carries out
        /// an on/off request; the others are invoked each time a name, model, serial, availability,
        /// circuit number or row label is needed.
        /// </summary>
        public Func<IEnumerable<SOLNOTECRelayDevice>> outlets;
        public Action<SOLNOTECRelayDevice, bool> send;
        public Func<string> name;
        public Func<string> model;
        public Func<string> serialNumber;
        public Func<bool> isOnline = () => true;
        /// <summary>
        /// With this default every outlet reports circuit 0, which setRelay skips and which every
        /// bank's commands then target.
        /// </summary>
        public Func<SOLNOTECRelayDevice, int> number = o => 0;
        public Func<SOLNOTECRelayDevice, string> rowName = o => o?.Name;
        public Action<SOLNOTECBaseDevice, SOLNOTECRelayDevice> bankMade;
        public Action<SOLNOTECBaseDevice, SOLNOTECRelayDevice> bankChanged;

        public string Item { get => item; set => item = value; }
        public int Rows { get => rows; set => rows = value; }
        public bool namesFromDevice { get => useDeviceNames; set => useDeviceNames = value; }
        public CPLLCSDKPairedListRelays Tile => relays;
        public CPLLCSDKPairedModel PowerController => pc;
        public bool isPaired => paired;

        /// <summary>
        /// Returns whether the outlets are paired. An empty outlet list returns the current flag
        /// without touching the cache, and once paired each call only restores availability through
        /// online. Passing publish as false skips onEndDevice.
        /// </summary>
        public bool read(bool publish = true)
        {
            owner.onConsoleDelegate()?.Invoke(string.Format(context.cl53735, nameof(CPLLCSDKPowerOutlets), Id, paired));
            try
            {
                var listed = outletsList();
                if (listed.Count == 0) return paired;
                cachedOutlets = listed;
                if (paired)
                {
                    online();
                    return true;
                }
                // Pairing runs under the platform's padlock, which pairAgain also takes, and
                // paired is checked again inside the lock so two concurrent reads build only one
                // tile.
                lock (owner.padlock)
                {
                    if (owner.isStopping) return false;
                    if (paired) return true;
                    // When the platform reports this id through filterPairedDevice, the instance
                    // is marked paired without building a tile here.
                    if (owner.filterPairedDevice(Id))
                    {
                        paired = true;
                        return true;
                    }
                    var entity = makeTile();
                    // Passes the model object that belongs to the tile just built: powerModel for
                    // a power controller, listDevice for a relay list.
                    var pairedDevice = entity is CPLLCSDKPairedModel ? powerModel : listDevice;
                    owner.establishPairedDevice(entity, pairedDevice);
                    if (publish) owner.onEndDevice();
                    paired = true;
                    return true;
                }
            }
            catch (Exception catchableException)
            {
                owner.onExceptionDevice(nameof(read), catchableException);
            }
            return false;
        }

        /// <summary>
        /// Only the bank or relay for this outlet is touched; in power-controller mode the bank is
        /// found by matching ID, and an outlet with no bank is ignored.
        /// </summary>
        public void changed(SOLNOTECRelayDevice outlet)
        {
            void updateDevice(SOLNOTECBaseDevice target)
            {
                target.isAvailable = outlet.isAvailable;
                target.Capabilities.powerBank.isOn = outlet.isOn;
                target.Capabilities.deviceComponentLabel.text = rowName(outlet);
                bankChanged?.Invoke(target, outlet);
            }

            owner.onConsoleDelegate()?.Invoke(context.cl53553 + Id + context.cl53742 + outlet?.ID);
            if (owner.isStopping || outlet == null) return;
            try
            {
                var tile = relays;
                // pc is checked before relays, matching makeTile, which sets one and clears the
                // other.
                if (pc is object)
                {
                    var parent = powerModel;
                    var target = parent?.Capabilities.powerBankContainer.banks.FirstOrDefault(b => string.Equals(b.ID, outlet.ID));
                    if (target == null) return;
                    updateDevice(target);
                    // The parent's availability comes from isOnline, apart from the bank's own
                    // availability, which is copied from the outlet.
                    parent.isAvailable = isOnline();
                    owner.onUpdateDevice(parent);
                }
                else if (tile is object)
                {
                    setRelay(tile, outlet);
                    listDevice.isAvailable = isOnline();
                    owner.onUpdateDevice(listDevice);
                }
            }
            catch (Exception catchableException)
            {
                owner.onExceptionDevice(nameof(changed), catchableException);
            }
        }

        /// <summary>
        /// Updates only the availability and name of the paired device, and does nothing before a
        /// tile exists.
        /// </summary>
        public void refresh()
        {
            owner.onConsoleDelegate()?.Invoke(context.cl53067 + Id);
            if (owner.isStopping) return;
            try
            {
                var target = pc is object ? powerModel : relays is object ? listDevice : null;
                if (target == null) return;
                target.isAvailable = isOnline();
                target.Name = fetchName();
                owner.onUpdateDevice(target);
            }
            catch (Exception catchableException)
            {
                owner.onExceptionDevice(nameof(refresh), catchableException);
            }
        }

        /// <summary>
        /// Disposes every pending cycle timer and forgets the cycles; it does not set the owner's
        /// stopping flag, which the platform's Dispose raises before calling this.
        /// </summary>
        public void stop()
        {
            owner.onConsoleDelegate()?.Invoke(context.cl53807 + Id);
            lock (cycleTimers)
            {
                foreach (var state in cycleTimers.Values) state?.cycleTimer?.Dispose();
                cycleTimers.Clear();
            }
        }

        /// <summary>
        /// Builds a fresh tile in the mode chosen by owner.useNativePower and stores it, so it
        /// serves both first pairing in read and re-pairing from the platform's pairAgain. An empty
        /// live list falls back to cachedOutlets.
        /// </summary>
        internal IPlatformExtension makeTile()
        {
            owner.onConsoleDelegate()?.Invoke(string.Format(context.cl54286, nameof(CPLLCSDKPowerOutlets), Id, owner.useNativePower));
            var outlets = outletsList();
            if (outlets.Count == 0) outlets = cachedOutlets;
            if (owner.useNativePower)
            {
                var powerModel = makePowerModel(outlets);
                var devModel = new CPLLCSDKPairedModel(owner, powerModel, DeviceUxCategory.PowerController, _ => powerModel, owner.targetTechnology());
                this.powerModel = powerModel;
                pc = devModel;
                relays = null;
                return devModel;
            }
            {
                var device = new SOLNOTECBaseDevice
                {
                    ID = Id,
                    Name = fetchName(),
                    Manufacturer = Manufacturer,
                    Model = model?.Invoke(),
                    SerialNumber = serialNumber?.Invoke() ?? string.Empty,
                    isAvailable = isOnline(),
                };
                // Capacity and channel bound both come from Rows, 48 by default, so outlets
                // numbered above it never reach the list.
                maxCircuits = Rows;
                var tile = new CPLLCSDKPairedListRelays(
                    owner,
                    device,
                    Item,
                    Rows,
                    owner.targetTechnology(),
                    null,
                    namesFromDevice);
                foreach (var outlet in outlets)
                    setRelay(tile, outlet);
                listDevice = device;
                relays = tile;
                pc = null;
                return tile;
            }
        }

        /// <summary>
        /// After re-pairing, keeps a reference to the tile the platform actually installed; a tile
        /// of neither type leaves both references as they were.
        /// </summary>
        internal void pairedAgain(IPlatformExtension tile)
        {
            owner.onConsoleDelegate()?.Invoke(context.cl54305 + Id);
            if (tile is CPLLCSDKPairedListRelays rlyList) relays = rlyList;
            if (tile is CPLLCSDKPairedModel rlyModel) pc = rlyModel;
        }

        private void online()
        {
            owner.onConsoleDelegate()?.Invoke(context.cl54270 + Id);
            var target = pc is object ? powerModel : listDevice;
            // Only a device currently marked unavailable is touched, so steady reads publish no
            // updates.
            if (owner.isStopping || target == null || target.isAvailable) return;
            target.isAvailable = true; //restore from a prior error state
            owner.onUpdateDevice(target);
        }

        /// <summary>
        /// Each bank's commands capture its circuit number, not the outlet object, so at command
        /// time they act on whichever outlet has that number in the list.
        /// </summary>
        private SOLNOTECPowerControllerDevice makePowerModel(List<SOLNOTECRelayDevice> outlets)
        {
            owner.onConsoleDelegate()?.Invoke(string.Format(context.cl54361, nameof(CPLLCSDKPowerOutlets), Id, outlets.Count));
            var model = new SOLNOTECPowerControllerDevice
            {
                ID = Id,
                Name = fetchName(),
                Manufacturer = Manufacturer,
                Model = this.model?.Invoke(),
                SerialNumber = serialNumber?.Invoke() ?? string.Empty,
                isAvailable = isOnline(),
            };
            var banksCapability = model.Capabilities.powerBankContainer;
            banksCapability.hasPowerOnSequence = false;
            banksCapability.hasSetPowerOnSequence = false;
            foreach (var outlet in outlets)
            {
                var circuitNo = number(outlet);
                var bank = new SOLNOTECPowerBankDevice
                {
                    ID = outlet.ID,
                    Name = rowName(outlet),
                    Manufacturer = Manufacturer,
                    Model = this.model?.Invoke(),
                    isAvailable = outlet.isAvailable,
                };
                var pb = bank.Capabilities.powerBank;
                pb.isOn = outlet.isOn;
                pb.numberOfLoads = 1;
                pb.controlMode = SOLNOTECPowerBankControlMode.FullControl;
                pb.hasSetControlMode = false;
                pb.cyclePowerDelay = cCycleSeconds;
                pb.cyclePowerDelayRange = new SOLNOTECRange { min = 1, max = 300, step = 1 };
                // On and off requests pass through sendingRelay, which first cancels any cycle on
                // the circuit.
                pb.onOn = () => sendingRelay(circuitNo, true);
                pb.onOff = () => sendingRelay(circuitNo, false);
                // Toggle reads the outlet state when invoked; an unknown circuit reads as off, and
                // the resulting request finds no outlet and sends nothing.
                pb.onToggle = () => sendingRelay(circuitNo, !relayIsOn(circuitNo));
                pb.onCyclePower = () => startCyclePower(circuitNo, pb);
                var label = bank.Capabilities.deviceComponentLabel;
                label.number = circuitNo;
                label.text = rowName(outlet);
                bankMade?.Invoke(bank, outlet);
                banksCapability.banks.Add(bank);
            }
            return model;
        }

        /// <summary>
        /// Circuit numbers are 1-based and the tile's slots 0-based, so an outlet numbered 3 fills
        /// slot 2, while 0 or anything above maxCircuits is skipped. Names are refreshed only when
        /// setDeviceName reports a change.
        /// </summary>
        private void setRelay(CPLLCSDKPairedListRelays tile, SOLNOTECRelayDevice outlet)
        {
            owner.onConsoleDelegate()?.Invoke(string.Format(context.cl54324, nameof(CPLLCSDKPowerOutlets), Id, outlet.ID, outlet.isOn, outlet.Name));
            var channel = number(outlet);
            if (channel < 1 || channel > maxCircuits) return;
            tile.setRelay(channel - 1, outlet);
            if (tile.setDeviceName(channel - 1, rowName(outlet))) tile.refreshNames();
        }

        /// <summary>
        /// Null entries are dropped and the rest are ordered by circuit number; a null delegate or
        /// a null result gives an empty list.
        /// </summary>
        private List<SOLNOTECRelayDevice> outletsList()
        {
            owner.onConsoleDelegate()?.Invoke(context.cl54026 + Id);
            var listed = outlets?.Invoke();
            return listed == null
                ? new List<SOLNOTECRelayDevice>()
                : listed.Where(outlet => outlet != null).OrderBy(circuitFor).ToList();
        }

        /// <summary>
        /// Returns the first outlet with that circuit number, or null when none matches.
        /// </summary>
        private SOLNOTECRelayDevice readOutlet(int circuit)
        {
            owner.onConsoleDelegate()?.Invoke(string.Format(context.cl53898, nameof(CPLLCSDKPowerOutlets), Id, circuit));
            var listed = outletsList();
            if (listed.Count == 0) listed = cachedOutlets;
            return listed.FirstOrDefault(outlet => number(outlet) == circuit);
        }

        private string fetchName()
        {
            owner.onConsoleDelegate()?.Invoke(context.cl53343 + Id);
            // A null name delegate or a null result falls back to the id with a fixed suffix.
            return name?.Invoke() ?? Id + context.cl53507;
        }

        /// <summary>
        /// Cancels any running cycle on the circuit synchronously, then sends on a thread-pool
        /// thread, so the command callback returns without waiting on send.
        /// </summary>
        private void sendingRelay(int circuit, bool on)
        {
            owner.onConsoleDelegate()?.Invoke(string.Format(context.cl53516, nameof(CPLLCSDKPowerOutlets), Id, circuit, on));
            stopCyclePower(circuit);
            ThreadPool.QueueUserWorkItem(_ => sendRelay(circuit, on));
        }

        private void sendRelay(int circuit, bool on)
        {
            owner.onConsoleDelegate()?.Invoke(string.Format(context.cl53486, nameof(CPLLCSDKPowerOutlets), Id, circuit, on));
            try
            {
                // Stopping is checked on the worker thread, so a request queued before Dispose is
                // dropped if it runs afterwards.
                if (owner.isStopping) return;
                var outlet = readOutlet(circuit);
                if (outlet == null || send == null) return;
                send(outlet, on);
            }
            catch (Exception catchableException)
            {
                owner.onExceptionDevice(nameof(sendRelay), catchableException);
            }
        }

        private bool relayIsOn(int circuit)
        {
            owner.onConsoleDelegate()?.Invoke(string.Format(context.cl53582, nameof(CPLLCSDKPowerOutlets), Id, circuit));
            var outlet = readOutlet(circuit);
            return outlet is object && outlet.isOn;
        }

        /// <summary>
        /// A new cycle replaces any earlier one on the same circuit: the earlier timer is disposed,
        /// and the new entry makes the earlier cycle's later checks fail.
        /// </summary>
        private void startCyclePower(int circuit, SOLNOTECPowerBank bank)
        {
            owner.onConsoleDelegate()?.Invoke(string.Format(context.cl53957, nameof(CPLLCSDKPowerOutlets), Id, circuit, bank.cyclePowerDelay));
            var activeCycle = new activeCycle();
            lock (cycleTimers)
            {
                if (cycleTimers.TryGetValue(circuit, out var previousCycle))
                {
                    previousCycle.cycleTimer?.Dispose();
                }
                cycleTimers[circuit] = activeCycle;
            }
            // The delay is at least one second, so a bank delay of 0 still cycles with a 1-second
            // gap.
            double seconds = Math.Max(1D, bank.cyclePowerDelay);
            ThreadPool.QueueUserWorkItem(_ => runCyclePower(circuit, activeCycle, seconds));
        }

        /// <summary>
        /// Sends off, then arms a timer that calls endCyclePower. The check before off and the one
        /// under the lock stop a cycle that was cancelled or replaced in the meantime; for example,
        /// a second cycle started during the off send replaces the entry, so this cycle arms no
        /// timer.
        /// </summary>
        private void runCyclePower(int circuit, activeCycle activeCycle, double seconds)
        {
            owner.onConsoleDelegate()?.Invoke(string.Format("{0} {1} runCyclePower {2} {3}", nameof(CPLLCSDKPowerOutlets), Id, circuit, seconds));
            if (!cycleStillCurrent(circuit, activeCycle)) return;
            sendRelay(circuit, false);
            lock (cycleTimers)
            {
                if (owner.isStopping || !cycleTimers.TryGetValue(circuit, out var current) || !ReferenceEquals(current, activeCycle))
                    return;
                activeCycle.cycleTimer = new SOLNOTECTimer(() => endCyclePower(circuit, activeCycle), seconds, false, false) { onException = owner.onExceptionDevice };
            }
        }

        /// <summary>
        /// Only the cycle still stored for the circuit turns the outlet back on; its entry is
        /// removed and its timer disposed before the on request goes out, outside the lock.
        /// </summary>
        private void endCyclePower(int circuit, activeCycle activeCycle)
        {
            owner.onConsoleDelegate()?.Invoke(string.Format(context.cl53848, nameof(CPLLCSDKPowerOutlets), Id, circuit));
            lock (cycleTimers)
            {
                if (!cycleTimers.TryGetValue(circuit, out var current) || !ReferenceEquals(current, activeCycle))
                    return;
                cycleTimers.Remove(circuit);
                activeCycle.cycleTimer?.Dispose();
            }
            sendRelay(circuit, true);
        }

        private bool cycleStillCurrent(int circuit, activeCycle activeCycle)
        {
            owner.onConsoleDelegate()?.Invoke(string.Format(context.cl53827, nameof(CPLLCSDKPowerOutlets), Id, circuit));
            lock (cycleTimers)
            {
                return cycleTimers.TryGetValue(circuit, out var current) && ReferenceEquals(current, activeCycle);
            }
        }

        /// <summary>
        /// Removes the entry even when it has no timer yet, so a cycle still waiting to send off
        /// sees itself replaced and stops.
        /// </summary>
        private void stopCyclePower(int circuit)
        {
            owner.onConsoleDelegate()?.Invoke(string.Format(context.cl53741, nameof(CPLLCSDKPowerOutlets), Id, circuit));
            lock (cycleTimers)
            {
                if (cycleTimers.TryGetValue(circuit, out var activeCycle))
                {
                    activeCycle.cycleTimer?.Dispose();
                }
                cycleTimers.Remove(circuit);
            }
        }

        private int circuitFor(SOLNOTECRelayDevice outlet) => number(outlet);

        /// <summary>
        /// Holder whose object identity marks one cycle; its timer is filled in only after the off
        /// request is sent.
        /// </summary>
        private class activeCycle
        {
            public SOLNOTECTimer cycleTimer;
        }
    }
}
