/*
 * Presents networked power units as power devices with switchable outlets, keeping one Unit record
 * per unit in a dictionary keyed by device id. The constructor declares the settings. On a link
 * step with getSettingErrors() empty, applyConfiguration checks the login, stores the credentials
 * and interval, reconciles the configured host list and queues a link for each enabled unit before
 * starting discovery. Discovery runs on a timer and on demand, and turns each found unit into a new or
 * updated Unit. Linking goes through linkUnit, which reads the shared credentials and interval and
 * skips units whose link settings are unchanged. Dispose sets a flag that makes later link and
 * discovery calls return early.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Platform.Power;
using SOLNOTEC.Support;
using SOLNOTEC.Devices;

namespace SOLNOTEC.SDK.MibeTec.Platform {
    public class Platform : CPLLCSDKPowerPlatform {
        /// <summary>
        /// Static, so one descriptor is shared by every Platform instance.
        /// </summary>
        private static SOLNOTECBaseDevice platformDevice = new SOLNOTECBaseDevice {Name = "MibeTec", URL = ""};
        /// <summary>
        /// Guarded by locking the dictionary itself; snapshotUnits copies the values so callers can
        /// iterate without holding the lock while units are added.
        /// </summary>
        private readonly Dictionary<string, Unit> unitsById = new Dictionary<string, Unit>();
        /// <summary>
        /// A separate device used only to check credentials before linking, so the check does not
        /// touch any unit's own device.
        /// </summary>
        private readonly SOLNOTECMibeTec loginProbe = new SOLNOTECMibeTec();
        private volatile int pollSeconds = 30;
        /// <summary>
        /// Holds address::username::password combinations already refused during discovery, so each
        /// refusal is reported once per credential set; guarded by its own lock.
        /// </summary>
        private readonly HashSet<string> refusedLogins = new HashSet<string>();

        /// <summary>
        /// Replaced as a whole [username, password] array; readers copy the reference to a local
        /// first, so both values come from the same apply.
        /// </summary>
        private volatile string[] credentials;
        private volatile bool shuttingDown;
        private SOLNOTECPolling discoveryTimer;
        /// <summary>
        /// 1 while a discovery pass runs and 0 otherwise; swapped with Interlocked so timer and
        /// on-demand passes do not overlap.
        /// </summary>
        private int discovering;
        public Platform(DriverControllerCreationArgs args, DriverImplementationResources resources)
            : base(args, resources, platformDevice, majorVersion, minorVersion) {
            try {
                configurePlatform();
                useApply(applyConfiguration);
            } catch ( Exception ex ) {
                onException("Platform.Platform", ex);
            }
        } //Platform

        public override void Dispose() {
            onConsole?.Invoke("Platform.Dispose");
            // Set first, so linkUnit and discoverUnits still running on pool threads return early
            // instead of linking units that are being disposed.
            shuttingDown = true;
            stopping();
            discoveryTimer?.Dispose();
            foreach ( Unit unit in snapshotUnits() )
                unit.device.Dispose();
            base.Dispose();
        } //Dispose

        private List<Unit> snapshotUnits() {
            onConsole?.Invoke("Platform.snapshotUnits");
            lock ( unitsById ) {
                return unitsById.Values.ToList();
            }
        }

        protected override void handleDebug() {
            onConsole?.Invoke("Platform.handleDebug");
            base.handleDebug();
            try {
                // Passes the current console callback down, so the probe and each unit device log
                // through it.
                loginProbe.setConsole(onConsole);

                foreach ( Unit unit in snapshotUnits() )
                    unit.device.setConsole(onConsole);
            } catch ( Exception ex ) {
                onException("Platform.handleDebug", ex);
            }
        } //handleDebug

        private void configurePlatform() {
            onConsole?.Invoke("Platform.configurePlatform");
            beginPlatform();
            getSettings().addString("Devices to Show", "Devices appear as Power devices", "192.168.80.200;192.168.80.201");
            getSettings().addString("Username", "Login identifier", string.Empty);
            getSettings().addString("Password", "Login password", string.Empty);
            getSettings().errorsOn("Login failed", "Username", "Password");
            getSettings().addPollingSeconds(30, 30, 3600, "Polling seconds");
            getSettings().addNativePower();
            endPlatform();
        }// configurePlatform

        private void applyConfiguration(DataDrivenConfigurationController.ApplyConfigurationAction action, string step) {
            onConsole?.Invoke($"{majorVersion}.Platform.applyConfiguration action={action} step={step}");

            // Only a link step with getSettingErrors() empty does work; other actions and steps just log.
            if ( isLinkStep(action, step) && getSettingErrors().Count == 0 ) {
                string username = getSettings().getString("Username")?.Trim() ?? string.Empty;
                string password = getSettings().getString("Password") ?? string.Empty;
                List<(string host, int port, bool https)> configured = parseHosts(getSettings().getString("Devices to Show") ?? string.Empty);

                // Early credential validation: probe the first configured unit before linking.
                (string host, int port, bool https) target = configured.Count > 0
                    ? configured[0]
                    : snapshotUnits().Where(u => !u.discovered).Select(u => (u.address, u.port, u.useHttps)).FirstOrDefault();
                // The target is the first configured host or, when the list is empty, the first
                // manually added unit; with neither, it is the default entry whose host is null, and
                // the check is skipped. A failed check returns before the credentials change, so
                // nothing is linked with them.
                loginProbe.useHttps = target.https;
                if ( target.host != null && loginProbe.checkLogin(target.host, username, password, target.port) == false ) {
                    CPLLCIO.invalidUsernamePassword(getSettingErrors(), getSettings());
                    return;
                }

                // The interval and credentials are stored before any linking, because linkUnit
                // reads both and returns at once while credentials is null.
                pollSeconds = getSettings().getPollingSeconds();
                credentials = new string[] {
                    username,
                    password
                };
                // Existing manual units are reconciled first; addUnit then returns null for hosts
                // already present, so only new hosts create units.
                updateConfigured(configured);

                foreach ( (string host, int port, bool https) entry in configured )
                    addUnit(entry.host, entry.port, null, false, entry.https);

                onEnd();

                // Links run on pool threads so a slow unit does not hold up the apply; units
                // disabled by updateConfigured are left out.
                foreach ( Unit unit in snapshotUnits().Where(u => u.enabled) )
                    ThreadPool.QueueUserWorkItem(d => linkUnit(unit));

                startPolling();
            }
        } //applyConfiguration

        private void updateConfigured(List<(string host, int port, bool https)> hosts) {
            onConsole?.Invoke($"{majorVersion}.Platform.updateConfigured hosts.Count={hosts.Count}");
            // Only manually added units are reconciled; discovered units stay as they are.
            foreach ( Unit unit in snapshotUnits().Where(u => !u.discovered) ) {
                if ( hosts.Any(h => h.host == unit.address) ) {
                    (string host, int port, bool https) entry = hosts.First(h => h.host == unit.address);
                    int port = entry.port;
                    bool https = entry.https;
                    // Clearing linkKey forces the next linkUnit to relink; it is cleared only when
                    // the port or scheme differs or the unit was disabled, so an unchanged host
                    // keeps its link.
                    bool changed = port != unit.port || https != unit.useHttps || !unit.enabled;
                    unit.port = port;
                    unit.useHttps = https;
                    unit.enabled = true;
                    if ( changed )
                        unit.linkKey = null;
                } else if ( unit.enabled ) {
                    // The unit is disabled and disposed under its lock, and linkUnit checks
                    // enabled under the same lock, so it cannot link the device while it is being
                    // disposed. The unit stays in the dictionary, so listing the host again
                    // re-enables it here.
                    lock ( unit.sync ) {
                        unit.enabled = false;
                        unit.linkKey = null;
                        unit.device.Dispose();
                    }
                    unit.outlets.stop();
                }
            }
        }

        private List<(string host, int port, bool https)> parseHosts(string list) {
            onConsole?.Invoke("Platform.parseHosts list=" + list);
            List<(string host, int port, bool https)> hosts = new List<(string host, int port, bool https)>();
            foreach ( string entry in list.Split(new char[] {
                ',',
                ';',
                ' '
            }, StringSplitOptions.RemoveEmptyEntries) ) {
                string address = entry.Trim().TrimEnd('/');
                bool https = address.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
                if ( https || address.StartsWith("http://", StringComparison.OrdinalIgnoreCase) )
                    address = address.Substring(address.IndexOf("//", StringComparison.Ordinal) + 2);
                string[] parts = address.Split(':');
                string host = parts[0].Trim();
                int port = 0; // 0 = default port
                if ( host == string.Empty )
                    continue;
                // A port that does not parse falls back to 0 instead of dropping the entry.
                if ( parts.Length > 1 && !int.TryParse(parts[1], out port) )
                    port = 0;
                if ( https && port == 0 )
                    port = 443;
                hosts.Add((host, port, https));
            } //for
            return hosts;
        }

        private Unit addUnit(string host, int port, string id, bool discovered, bool useHttps) {
            onConsole?.Invoke($"{majorVersion}.Platform.addUnit host={host} port={port} id={id} discovered={discovered}");
            try {
                // Without an id, one is built from the host with dots and colons replaced, e.g.
                // host unit.a gives _dev_unit_a.
                Unit unit = new Unit() {
                    address = host,
                    port = port,
                    id = id ?? "_dev_" + host.Replace('.', '_').Replace(':', '_'),
                    discovered = discovered,
                    useHttps = useHttps,
                };
                lock ( unitsById ) {
                    // A duplicate by id or by address returns null, which callers must allow for;
                    // the device and outlets are created only once the unit is known to be new.
                    if ( unitsById.ContainsKey(unit.id) || unitsById.Values.Any(u => u.address == host) )
                        return null;
                    SOLNOTECMibeTec device = new SOLNOTECMibeTec();
                    unit.device = device;
                    // The outlet view reads name, model, online state and outlets through
                    // delegates on the device, so each access sees the device's current values; up
                    // to 48 rows.
                    unit.outlets = new CPLLCSDKPowerOutlets(this, unit.id, "MibeTec",
                        () => device.Outlets.Values, (outlet, on) => device.setOutlet(outlet.Number, on)
                    ) {
                        Item = "OUTLET",
                        Rows = 48,
                        name = () => device.Name,
                        model = () => device.Model,
                        isOnline = () => device.isOnline,
                        number = o => o.Number
                    };
                    unitsById[unit.id] = unit;
                }

                unit.device.onException = onException;
                unit.device.onError = onError;
                // These device events call linkUnit, which does nothing while the credentials
                // and interval still match linkKey, so repeated events cost little, and hand the
                // outlets on to the outlet set: added outlets are read, a changed one is pushed,
                // and a status refreshes name and availability. A refused login disables the
                // unit, and linkUnit then returns early until updateConfigured or onFound enables
                // it again.
                unit.device.onInvalidIP = () => linkUnit(unit);
                unit.device.onInvalidLogin = () => unit.enabled = false;
                unit.device.onAdd = (added) => { linkUnit(unit); unit.outlets.read(); };
                unit.device.onUpdate = (updated) => { linkUnit(unit); unit.outlets.changed(updated); };
                unit.device.onStatus = (status) => { linkUnit(unit); unit.outlets.refresh(); };
                unit.device.setConsole(onConsole);

                return unit;

            } catch ( Exception ex ) {
                onException("Platform.addUnit", ex);
            }

            return null;
        } //addUnit

        private void startPolling() {
            onConsole?.Invoke("Platform.startPolling");
            try {
                // The timer is created once; later applies only queue an extra discovery pass at
                // once.
                if ( discoveryTimer == null ) {
                    discoveryTimer = new SOLNOTECPolling {
                        onException = onException,
                        lowPriority = false
                    };
                    discoveryTimer.onTimedout = discoverUnits;
                    discoveryTimer.Start(600);
                }
                ThreadPool.QueueUserWorkItem(pollNow);
            } catch ( Exception ex ) {
                onException("Platform.startPolling", ex);
            }
        }

        private void discoverUnits() {
            onConsole?.Invoke("Platform.discoverUnits");
            // If a pass is already running, this one returns; that return is outside the try, so
            // it does not reset the running pass's flag.
            if ( Interlocked.Exchange(ref discovering, 1) == 1 )
                return;
            try {
                // Credentials are read once, so the whole pass uses one username and password even
                // if an apply replaces them meanwhile.
                string[] login = credentials;
                if ( shuttingDown || login == null )
                    return;
                SOLNOTECMibeTecFinder finder = new SOLNOTECMibeTecFinder();
                finder.onConsole = onConsole;
                finder.onException = onException;
                foreach ( MibeTecFound found in finder.Find(login[0], login[1]) ) {
                    if ( shuttingDown )
                        return;

                    // Refused units are skipped and never become units; the key includes the
                    // credentials, so after a change of username or password the same unit is
                    // reported again.
                    if ( found.LoginRefused ) {
                        bool firstRefusal;
                        lock ( refusedLogins )
                            firstRefusal = refusedLogins.Add(found.Address + "::" + login[0] + "::" + login[1]);
                        if ( firstRefusal )
                            onError("Device: " + found.Address + " (" + found.Hostname + ") rejected GET /show (403, credentials not accepted)");
                        continue;
                    }

                    onFound(found);
                }
            } catch ( Exception ex ) {
                onException("Platform.discoverUnits", ex);
            } finally {
                // Reset in finally, so returns and exceptions inside the pass free the flag for
                // the next one.
                Interlocked.Exchange(ref discovering, 0);
            }
        }

        private void onFound(MibeTecFound found) {
            onConsole?.Invoke($"{majorVersion}.Platform.onFound found={found}");
            try {
                // Separators are dropped, so colon and dash forms of one MAC give the same id;
                // without a MAC the id comes from the address with dots replaced.
                string mac = normalizeMac(found.MAC);
                string addressId = "_dev_" + found.Address.Replace('.', '_');
                string id = mac != string.Empty ? "_dev_" + mac : addressId;

                Unit unit;
                lock ( unitsById ) {
                    // A unit matches by MAC-based id or by address. An enabled manual unit that
                    // matches wins, and the found entry is ignored; a disabled manual one is taken
                    // over and marked discovered, which removes it from updateConfigured's
                    // reconciling.
                    Func<Unit, bool> matches = u => u.id == "_dev_" + mac || u.address == found.Address;
                    if ( unitsById.Values.Any(u => !u.discovered && u.enabled && matches(u)) )
                        return;
                    unit = unitsById.Values.FirstOrDefault(u => !u.discovered && matches(u));
                    if ( unit != null )
                        unit.discovered = true;
                    else
                        unitsById.TryGetValue(id, out unit);
                }
                if ( unit == null ) {
                    // A new unit gets the address-based id instead of the MAC id when
                    // filterPairedDevice returns true for it.
                    if ( filterPairedDevice(new SOLNOTECBaseDevice() {
                        ID = addressId
                    }) )
                        id = addressId;
                    unit = addUnit(found.Address, found.Port, id, true, found.Https);
                } else {
                    // Any change of address, port or scheme, or a disabled unit, updates the
                    // record and clears linkKey, so linkUnit relinks with the new values.
                    bool mismatch = unit.address != found.Address || unit.port != found.Port || unit.useHttps != found.Https || !unit.enabled;
                    if ( mismatch ) {
                        onConsole?.Invoke($"{majorVersion}.Platform.onFound UPDATE MISMATCH {unit.id} host={unit.address} port={unit.port} enabled={unit.enabled}");
                        unit.port = found.Port;
                        unit.useHttps = found.Https;
                        unit.address = found.Address;
                        unit.enabled = true;
                        unit.linkKey = null;
                    }
                }
                // addUnit returns null for a duplicate, so there may be nothing to link.
                if ( unit != null )
                    linkUnit(unit);

            } catch ( Exception ex ) {
                onException("Platform.onFound", ex);
            }
        }

        // Keeps the letters and digits of the MAC, upper-cased, for a stable device id.
        private static string normalizeMac(string mac) {
            return new string((mac ?? string.Empty).Where(d => char.IsLetterOrDigit(d)).ToArray()).ToUpperInvariant();
        }

        private void linkUnit(Unit unit) {
            onConsole?.Invoke("Platform.linkUnit address=" + unit.address);
            try {
                // Runs under the unit's lock, so links to one unit happen one at a time and never
                // overlap updateConfigured disposing it.
                lock ( unit.sync ) {
                    string[] login = credentials;
                    if ( shuttingDown || login == null || !unit.enabled )
                        return;
                    // linkKey records the settings of the last link, e.g. user::secret::30; a call
                    // with the same credentials and interval returns without relinking.
                    string key = string.Format("{0}::{1}::{2}", login[0], login[1], pollSeconds);

                    if ( key == unit.linkKey )
                        return;
                    // Set before Link, so a caller waiting on the lock finds the key equal once it
                    // enters and skips.
                    unit.linkKey = key;

                    unit.device.pollingSeconds = pollSeconds;
                    // A port of 0 means the default: the HTTP port becomes 80, while 0 itself is
                    // still passed to Link.
                    unit.device.HttpPort = unit.port > 0 ? unit.port : 80;
                    unit.device.useHttps = unit.useHttps;
                    unit.device.Link(unit.address, login[0], login[1], unit.port);
                    // Shut down while linking: release the new link again.
                    if ( shuttingDown )
                        unit.device.Dispose();
                }
            } catch ( Exception ex ) {
                onException("Platform.linkUnit", ex);
            }
        }

        /// <summary>
        /// Matches the WaitCallback signature so discovery can be queued on the thread pool; state
        /// is unused.
        /// </summary>
        private void pollNow(object state) {
            discoverUnits();
        }

        /// <summary>
        /// One per known unit, configured or discovered. Its fields are read and written from pool
        /// threads; sync serialises linking and disposing of the device.
        /// </summary>
        private sealed class Unit {
            public volatile string address;
            /// <summary>
            /// True for units from discovery or taken over by it; updateConfigured skips them.
            /// </summary>
            public bool discovered;
            public volatile bool useHttps;
            public volatile int port;
            public string id;
            public SOLNOTECMibeTec device;
            public CPLLCSDKPowerOutlets outlets;
            public volatile string linkKey;
            public volatile bool enabled = true;
            public readonly object sync = new object();
        }
    } //Platform
}
