/*
 * Base of every driver platform that the control system's device-driver host creates. It holds the
 * settings that the driver declares (getSettings) and their current errors (getSettingErrors),
 * hands the user's settings to the driver's apply callback, keeps the devices that the driver pairs
 * for the host and forwards the driver's updates, errors and exceptions to it. A debug switch turns
 * the console callback on and off. When the native-power setting changes, every paired tile is
 * paired again.
 */
namespace SOLNOTEC.SDK.Platform
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;

    using Crestron.DeviceDrivers.SDK;

    using SOLNOTEC.BaseClass;
    using SOLNOTEC.BaseClass.Helper;
    using SOLNOTEC.License;
    using SOLNOTEC.SDK.Definitions;
    using SOLNOTEC.SDK.Platform.Interfaces;

    public abstract class CPLLCSDKPlatform : ICPLLCOwner, IDisposable
    {
        /// <summary>The step name that the host passes with an apply that should link.</summary>
        public const string linkStep = "link";
        public static readonly string majorVersion = typeof(CPLLCSDKPlatform).Assembly.GetName().Version.Major.ToString(CultureInfo.InvariantCulture);
        public static readonly string minorVersion = typeof(CPLLCSDKPlatform).Assembly.GetName().Version.Minor.ToString(CultureInfo.InvariantCulture);

        public Action<string> onConsole;
        /// <summary>The host's side: what the driver pairs, updates and reports.</summary>
        public Action<IPlatformExtension> Paired;
        public Action<SOLNOTECBaseDevice> Updated;
        public Action<string> Error;
        public Action<string, Exception> ExceptionRaised;
        public Action Ended;

        private readonly CPLLCSDKSettings settings = new CPLLCSDKSettings();
        private readonly Dictionary<string, string> errors = new Dictionary<string, string>();
        private readonly Dictionary<string, IPlatformExtension> paired = new Dictionary<string, IPlatformExtension>();
        private readonly SOLNOTECDebugSwitch debug;
        private Action<DataDrivenConfigurationController.ApplyConfigurationAction, string> apply;

        protected CPLLCSDKPlatform(DriverControllerCreationArgs args, DriverImplementationResources resources, SOLNOTECBaseDevice device, string module, string licenseID)
        {
            Device = device;
            Module = module;
            LicenseID = licenseID;
            debug = new SOLNOTECDebugSwitch(GetType().Assembly, device?.Name ?? module, false);
            debug.onException = onException;
            debug.onChanged = _ => handleDebug();
            debug.Start();
        }

        Action<string> ICPLLCOwner.onConsole => onConsole;

        public SOLNOTECBaseDevice Device { get; }
        public string Module { get; }
        public string LicenseID { get; }

        public bool useNativePower => settings.getBool(CPLLCSDKSettings.cNativePower);

        /// <summary>The paired tiles, keyed by device id.</summary>
        public List<IPlatformExtension> PairedDevices { get { lock (paired) return paired.Values.ToList(); } }

        /// <summary>
        /// The host's apply: stores the user's settings, clears their errors, pairs the tiles again
        /// when the native-power setting changed and runs the driver's callback as a link step.
        /// Returns the errors that the callback left.
        /// </summary>
        public Dictionary<string, string> applySettings(IDictionary<string, string> values)
        {
            bool native = useNativePower;
            lock (errors) errors.Clear();
            settings.set(values);
            if (native != useNativePower)
                foreach (IPlatformExtension old in PairedDevices)
                {
                    IPlatformExtension fresh = pairAgain(old, old.device);
                    if (!ReferenceEquals(fresh, old))
                        onPairedAgain(old, fresh, old.device);
                }
            apply?.Invoke(DataDrivenConfigurationController.ApplyConfigurationAction.Apply, linkStep);
            lock (errors) return new Dictionary<string, string>(errors);
        }

        protected virtual void handleDebug()
        {
            onConsole = debug.isOn ? debug.Log : (Action<string>)null;
        }

        protected void beginPlatform() { onConsole?.Invoke(nameof(beginPlatform)); settings.clear(); }

        protected void endPlatform() { onConsole?.Invoke(nameof(endPlatform) + ' ' + settings.Names.Count); }

        protected CPLLCSDKSettings getSettings() => settings;

        protected Dictionary<string, string> getSettingErrors() => errors;

        protected void useApply(Action<DataDrivenConfigurationController.ApplyConfigurationAction, string> callback) { apply = callback; }

        protected bool isLinkStep(DataDrivenConfigurationController.ApplyConfigurationAction action, string step)
            => action == DataDrivenConfigurationController.ApplyConfigurationAction.Apply && step == linkStep;

        internal string targetTechnology() => Module;

        /// <summary>True when a device with this id is already paired.</summary>
        protected bool filterPairedDevice(SOLNOTECBaseDevice device)
        {
            lock (paired) return device?.ID != null && paired.ContainsKey(device.ID);
        }

        protected void establishPairedDevice(IPlatformExtension tile, SOLNOTECBaseDevice device, DeviceUxCategory category)
        {
            onConsole?.Invoke(nameof(establishPairedDevice) + ' ' + device?.ID + ' ' + category);
            lock (paired) paired[device.ID] = tile;
            Paired?.Invoke(tile);
        }

        protected virtual IPlatformExtension pairAgain(IPlatformExtension old, SOLNOTECBaseDevice device) => old;

        protected virtual void onPairedAgain(IPlatformExtension old, IPlatformExtension fresh, SOLNOTECBaseDevice device)
        {
            lock (paired) paired[device.ID] = fresh;
            Paired?.Invoke(fresh);
        }

        protected void onUpdate(SOLNOTECBaseDevice device) { Updated?.Invoke(device); }

        protected void onEnd() { Ended?.Invoke(); }

        protected void onError(string message) { onConsole?.Invoke(message); Error?.Invoke(message); }

        protected void onException(string message, Exception exception) { onConsole?.Invoke(message + ' ' + exception?.Message); ExceptionRaised?.Invoke(message, exception); }

        public virtual void Dispose() { debug.Dispose(); }
    }

    /// <summary>
    /// The settings that a platform declares, by name, with their current values.
    /// </summary>
    public class CPLLCSDKSettings
    {
        public const string cNativePower = "Native power";
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();
        private readonly List<string> names = new List<string>();
        private int pollMin, pollMax;
        private string pollName;

        public IReadOnlyList<string> Names => names;
        public string errorsMessage { get; private set; }
        public string[] errorsNames { get; private set; } = new string[0];

        internal void clear() { lock (values) { values.Clear(); names.Clear(); } }

        internal void set(IDictionary<string, string> given)
        {
            lock (values)
                foreach (KeyValuePair<string, string> entry in given)
                    if (names.Contains(entry.Key)) values[entry.Key] = entry.Value;
        }

        public string addString(string name, string description, string defaultValue)
        {
            lock (values) { names.Add(name); values[name] = defaultValue; }
            return name;
        }

        /// <summary>The settings that a refused login marks, and the message that they get.</summary>
        public void errorsOn(string message, params string[] settingNames)
        {
            errorsMessage = message;
            errorsNames = settingNames;
        }

        public string addPollingSeconds(int seconds, int min, int max, string description)
        {
            pollMin = min;
            pollMax = max;
            return pollName = addString(description, description, seconds.ToString(CultureInfo.InvariantCulture));
        }

        public string addNativePower() => addString(cNativePower, "Show units as power controllers", "true");

        public string getString(string name) { lock (values) return values.TryGetValue(name, out string value) ? value : null; }

        internal bool getBool(string name) => bool.TryParse(getString(name), out bool on) && on;

        /// <summary>The polling seconds, kept within the declared range; a value that does not parse gives the least.</summary>
        public int getPollingSeconds()
        {
            int.TryParse(getString(pollName), NumberStyles.Integer, CultureInfo.InvariantCulture, out int seconds);
            return Math.Min(pollMax, Math.Max(pollMin, seconds));
        }
    }
}
