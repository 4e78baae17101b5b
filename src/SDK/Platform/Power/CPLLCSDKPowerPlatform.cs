/*
 * Adds to the shared platform base a registry of outlet sets keyed by device id, and forwards
 * their console, update, end and exception calls to the base's members. Dispose raises the
 * isStopping flag that outlet code checks, then stops every registered set. Re-pairing of
 * relay-list or power-controller tiles is routed to the matching outlet set, which rebuilds its
 * tile under padlock, the same lock read uses for first pairing. Other tiles, or ids with no
 * registered set, fall back to the base behavior.
 */
namespace SOLNOTEC.SDK.Platform.Power
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using Crestron.DeviceDrivers.EntityModel;
    using Crestron.DeviceDrivers.SDK;

    using SOLNOTEC.BaseClass;
    using SOLNOTEC.SDK.Definitions;
    using SOLNOTEC.SDK.Platform.Interfaces;

    public abstract class CPLLCSDKPowerPlatform : CPLLCSDKPlatform
    {
        /// <summary>
        /// Outlet code checks this before and during work, so setting it makes later sends, updates
        /// and cycle steps return early.
        /// </summary>
        internal volatile bool isStopping = false;
        private readonly Dictionary<string, CPLLCSDKPowerOutlets> linkedDevices = new Dictionary<string, CPLLCSDKPowerOutlets>();
        /// <summary>
        /// Shared with CPLLCSDKPowerOutlets.read, so first pairing there and re-pairing here do not
        /// build tiles at the same time.
        /// </summary>
        internal readonly object padlock = new object();

        protected CPLLCSDKPowerPlatform(DriverControllerCreationArgs args, DriverImplementationResources resources, SOLNOTECBaseDevice device, string module, string licenseID) : base(args, resources, device, module, licenseID) { }

        public override void Dispose()
        {
            onConsole?.Invoke(nameof(Dispose));
            // The flag is raised before timers are disposed, so a cycle callback running
            // concurrently returns instead of sending.
            stopping();
            // Works on a copy of the registry, so stop runs outside the registry lock.
            foreach (var outlets in linkedDeviceList())
            {
                outlets.stop();
            }
            base.Dispose();
        }

        protected void stopping()
        {
            onConsole?.Invoke(nameof(stopping));
            isStopping = true;
        }

        internal void register(CPLLCSDKPowerOutlets outlets)
        {
            onConsole?.Invoke(nameof(register) + ' ' + outlets.Id);
            lock (linkedDevices)
            {
                // A later set with the same Id replaces the earlier one.
                linkedDevices[outlets.Id] = outlets;
            }
        }

        private List<CPLLCSDKPowerOutlets> linkedDeviceList()
        {
            onConsole?.Invoke(nameof(linkedDeviceList));
            lock (linkedDevices)
            {
                return linkedDevices.Values.ToList();
            }
        }

        private CPLLCSDKPowerOutlets linkedDeviceFor(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke(nameof(linkedDeviceFor) + ' ' + device?.ID);
            if (device?.ID == null) return null;
            lock (linkedDevices)
            {
                linkedDevices.TryGetValue(device.ID, out CPLLCSDKPowerOutlets outlets);
                return outlets;
            }
        }

        internal Action<string> onConsoleDelegate() => onConsole;

        internal bool filterPairedDevice(string deviceId)
        {
            onConsole?.Invoke(nameof(filterPairedDevice) + ' ' + deviceId);
            return filterPairedDevice(new SOLNOTECBaseDevice { ID = deviceId });
        }

        internal void establishPairedDevice(IPlatformExtension tile, SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke(nameof(establishPairedDevice) + ' ' + device?.ID);
            // Every tile is established in the PowerController category, whether it is a relay
            // list or a power model.
            establishPairedDevice(tile, device, DeviceUxCategory.PowerController);
        }

        internal void onEndDevice()
        {
            onConsole?.Invoke(nameof(onEndDevice));
            onEnd();
        }

        internal void onUpdateDevice(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke(nameof(onUpdateDevice) + ' ' + device?.ID);
            onUpdate(device);
        }

        internal void onExceptionDevice(string message, Exception catchableException)
        {
            onConsole?.Invoke(nameof(onExceptionDevice) + ' ' + message);
            onException(message, catchableException);
        }

        protected override IPlatformExtension pairAgain(IPlatformExtension old, SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke(nameof(pairAgain) + ' ' + device?.ID);
            try
            {
                // Only the two tile types built by outlet sets are rebuilt here; if no set is
                // registered for the device or the rebuild throws, the base pairAgain runs
                // instead.
                if (old is CPLLCSDKPairedListRelays || old is CPLLCSDKPairedModel)
                {
                    lock (padlock)
                    {
                        var linkedDevice = linkedDeviceFor(device);
                        if (linkedDevice is object)
                            return linkedDevice.makeTile();
                    }
                }
            }
            catch (Exception catchableException)
            {
                onException(nameof(pairAgain), catchableException);
            }
            return base.pairAgain(old, device);
        }

        protected override void onPairedAgain(IPlatformExtension old, IPlatformExtension fresh, SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke(nameof(onPairedAgain) + ' ' + device?.ID);
            try
            {
                base.onPairedAgain(old, fresh, device);
                // Runs after the base step, so the outlet set points at the tile just installed.
                linkedDeviceFor(device)?.pairedAgain(fresh);
            }
            catch (Exception catchableException)
            {
                onException(nameof(onPairedAgain), catchableException);
            }
        }
    }
}
