/*
 * Drives one networked power unit over a single HTTP session with basic authentication. Link ends
 * any previous session, builds the session client, probes /api/info once, and arms a poller that
 * calls pollingUpdate from then on. Each probe copies identity and environment readings into
 * properties, merges the reported outlets into a dictionary keyed by outlet number, and raises
 * onAdd or onUpdate only once the link is up. setOutlet posts an on or off command, holds the
 * commanded state over polls for ten seconds, and sets a timer that asks for an early poll. Link
 * and Dispose bump mGeneration, so a probe or write that finishes after its session ended discards
 * its result; _lock guards session state and _httpLock serialises requests on the shared client.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;

namespace SOLNOTEC.Devices
{
    public class SOLNOTECMibeTec : SOLNOTECBaseActions
    {
        // Connection / configuration.
        public int HttpPort { get; set; } = 80;
        public bool useHttps { get; set; } = false;
        public int timeoutSeconds { get; set; } = 10;
        public int checkSeconds { get; set; } = 5;
        /// <summary>
        /// Hides the base Name. It is set only from devices[0].name in /api/info, and ToString
        /// falls back to Address while it is empty.
        /// </summary>
        public new string Name { get; private set; } = string.Empty;
        /// <summary>
        /// These readings are null when the unit leaves them out. They change only when an answer
        /// has an environment object, so without one the last values stay.
        /// </summary>
        public double? Voltage { get; private set; }
        public double? Current { get; private set; }
        public double? Power { get; private set; }
        public double? Energy { get; private set; }
        public double? Temperature { get; private set; }
        public string TemperatureUnits { get; private set; } = "C";
        /// <summary>
        /// Returns a copy of the dictionary made under _lock, so callers can enumerate it without
        /// holding the lock. The outlet objects in it are the ones the driver keeps updating.
        /// </summary>
        public Dictionary<int, MibeTecOutlet> Outlets { get { lock (_lock) { return new Dictionary<int, MibeTecOutlet>(_outlets); } } }
        /// <summary>
        /// Raised after each successful probe, on the thread that ran it.
        /// </summary>
        public Action<SOLNOTECMibeTec> onStatus;

        /// <summary>
        /// Stays true until Link clears it. Dispose sets it first so a poll or write still running
        /// gives up.
        /// </summary>
        private volatile bool _close = true;
        private SOLNOTECTimer _commandVerify;
        private SOLNOTECPolling _polling;
        private SOLNOTECHttp _http;
        private readonly object _lock = new object();
        private readonly object _httpLock = new object();
        private Dictionary<int, MibeTecOutlet> _outlets = new Dictionary<int, MibeTecOutlet>();
        /// <summary>
        /// Written in pairs by setOutlet and removed in pairs by SetOutlets, so each key in
        /// _outletOverrideUntil has a value here, which SetOutlets relies on when it reads
        /// _outletOverride[index].
        /// </summary>
        private Dictionary<int, bool> _outletOverride = new Dictionary<int, bool>();
        private Dictionary<int, DateTime> _outletOverrideUntil = new Dictionary<int, DateTime>();
        private string mUser = string.Empty;
        private string mPassword = string.Empty;
        /// <summary>
        /// The failure code ReportFailure last reported, so a repeated failure is reported only once.
        /// Link and each successful probe clear it.
        /// </summary>
        private volatile string _lastReason = string.Empty;
        // How many outlets the last answer reported.
        private int _outletCount;

        public SOLNOTECMibeTec() { }

        /// <summary>
        /// Used only by SetIdentity.
        /// </summary>
        private void SetName(string value) { Name = value; }
        private void SetVoltage(double? value) { Voltage = value; }
        private void SetCurrent(double? value) { Current = value; }
        private void SetPower(double? value) { Power = value; }
        private void SetEnergy(double? value) { Energy = value; }
        private void SetTemperature(double? value) { Temperature = value; }
        private void SetTemperatureUnits(string value) { TemperatureUnits = value; }

        // Bumped on every Link and Dispose, always under _lock. A transfer that finishes after the
        // session it belonged to ended must neither raise a device event nor arm the next session's state.
        private volatile int mGeneration;
        /// <summary>
        /// Falls back to "Surge " plus the address until the unit has reported a name.
        /// </summary>
        public override string ToString()
        {
            if (!string.IsNullOrEmpty(Name)) { return Name; }
            return "Surge " + Address;
        }

        /// <summary>
        /// Passes the sink to the poller, the verify timer, the session client and the outlets that
        /// exist now. Objects created later get onConsole when they are made.
        /// </summary>
        public void setConsole(Action<string> console)
        {
            onConsole = console;
            onConsole?.Invoke("SOLNOTECMibeTec setConsole.");
            if (_polling != null) { _polling.onConsole = console; }
            lock (_lock) { if (_commandVerify != null) { _commandVerify.onConsole = console; } if (_http != null) { _http.onConsole = console; } }
            foreach (var outlet in Outlets.Values) { outlet.onConsole = console; }
        }
        /// <summary>
        /// Returns true only when the first probe succeeds. A failed probe still arms the poller
        /// with linked = false. An empty host or account raises onInvalidIP or onInvalidLogin and
        /// returns without a poller. A port above 0 is kept in HttpPort for later sessions.
        /// </summary>
        public bool Link(string host, string username, string password, int port = 0)
        {
            onConsole?.Invoke("SOLNOTECMibeTec Link.  host = " + host + "  port = " + port + "  rest account = " + username + "  credentials = " + (string.IsNullOrEmpty(password) ? "none" : "set"));
            try
            {
                // Stops the old poller, timer and client, bumps the generation and clears pending
                // overrides before any new state is set.
                Dispose();
                Address = host?.Trim() ?? string.Empty;
                mUser = username?.Trim() ?? string.Empty;
                mPassword = password ?? string.Empty;
                _lastReason = string.Empty;
                _close = false;
                if (port > 0) { HttpPort = port; }
                int generation;
                // The generation captured here is what every probe and write of this session
                // compares against. _outlets becomes a new empty dictionary, so the previous
                // unit's outlet numbers do not carry over.
                lock (_lock) { mGeneration++; generation = mGeneration;  _outlets = new Dictionary<int, MibeTecOutlet>(); _http?.Dispose(); _http = CreateHttp(Address, HttpPort, mUser, mPassword, timeoutSeconds); }
                if (Address == string.Empty) { onInvalidIP?.Invoke(); return false; }
                if (mUser == string.Empty) { onInvalidLogin?.Invoke(); return false; }
                onBegin?.Invoke();
                bool linked;
                string reason;
                // onEnd runs in finally so that each onBegin has a matching onEnd.
                try { linked = Probe(generation, out reason); }
                finally { onEnd?.Invoke(); }
                // Reports the failure reason once through ReportFailure.
                if (!linked) { ReportFailure(generation, reason); }
                lock (_lock)
                {
                    // A Dispose that raced with the network call has already been and gone: discard
                    // this attempt instead of arming a poller for a device nobody is using.
                    if (generation != mGeneration) { return linked; }
                    // Arms the poller even when the first probe failed, passing the result as its
                    // first argument, so polling can bring the link up later.
                    _polling = SOLNOTECPolling.forLink(linked, pollingSeconds, pollingUpdate, 60, onConsole, onException);
                }
                return linked;
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECMibeTec Link", e);
            }
            return false;
        }

        /// <summary>Probe /api/status with the given credentials.  true = usable account; false =
        /// refused; null = nothing answered, unknown.</summary>
        public bool? checkLogin(string host, string username, string password, int port = 0)
        {
            onConsole?.Invoke("SOLNOTECMibeTec checkLogin.  host = " + host + "  port = " + port + "  account = " + username);
            try { return Login(host, username, password, port, out _); }
            catch (Exception e) { onException?.Invoke("SOLNOTECMibeTec checkLogin", e); }
            return null;
        }

        /// <summary>Shared login check; the parsed status body is handed back as well.</summary>
        internal bool? Login(string host, string username, string password, int port, out JObject status)
        {
            onConsole?.Invoke("SOLNOTECMibeTec Login  host = " + host + "  port = " + port + "  account = " + username);
            status = null;
            string h = host?.Trim() ?? string.Empty;
            string u = username?.Trim() ?? string.Empty;
            if (h == string.Empty) { return null; }
            if (u == string.Empty) { return false; }

            // Port 0 falls back to HttpPort. The using block disposes this client, which the
            // session never shares.
            using (var http = CreateHttp(h, port > 0 ? port : HttpPort, u, password ?? string.Empty, checkSeconds))
            {
                string text = http.getString("/api/status", 1);
                onConsole?.Invoke("SOLNOTECMibeTec Login answered = " + (http.Answered ? "HTTP " + http.Status : http.NoAnswerReason));
                if (http.Outcome == HttpOutcome.Refused) { return false; }
                status = http.Succeeded ? SOLNOTECJson.obj(SOLNOTECJson.parse(text)) : null;
                return status == null ? null : true;
            }
        }
        /// <summary>
        /// Captures the generation and the poller before the probe. If Link or Dispose ran
        /// meanwhile, neither outcome is reported, so an old result cannot count for a new poller.
        /// </summary>
        public void pollingUpdate()
        {
            onConsole?.Invoke("SOLNOTECMibeTec pollingUpdate");
            if (_close) { return; }
            string reason;
            int generation = mGeneration;
            var polling = _polling;
            bool ok = Probe(generation, out reason);
            if (generation != mGeneration) { return; }
            if (ok) { polling?.Succeeded(); }
            else { ReportFailure(generation, reason); polling?.Failed(); }
        }
        public void Refresh() { onConsole?.Invoke("SOLNOTECMibeTec Refresh"); pollingUpdate(); }
        /// <summary>
        /// A raw GET on the session client. It returns an empty string when there is no client or
        /// the call gives null.
        /// </summary>
        public string Get(string path)
        {
            onConsole?.Invoke("SOLNOTECMibeTec Get  path = " + path);
            lock (_httpLock) { return _http?.getString(path ?? string.Empty, 1) ?? string.Empty; }
        }
        /// <summary>
        /// _outlets is left in place; the next Link replaces it.
        /// </summary>
        public override void Dispose()
        {
            onConsole?.Invoke("SOLNOTECMibeTec Dispose.");
            try
            {
                // Set before anything else, so a poll still in flight discards its answer.
                _close = true;
                // Runs before isLinked is cleared, because RaiseUpdates announces nothing once the
                // link is down. This way the consumer still sees its outlets become unavailable.
                if (isLinked) { SetAvailability(false); }
                lock (_lock)
                {
                    mGeneration++;  // see _lock
                    _polling?.Dispose(); _polling = null;
                    _commandVerify?.Dispose(); _commandVerify = null;
                    _http?.Dispose(); _http = null;
                    // The next session reuses outlet numbers for whatever the new unit has there,
                    // and the consumer still holds the previous objects - forget theirs.
                    _outletOverride.Clear();
                    _outletOverrideUntil.Clear();
                }
                isLinked = false;
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECMibeTec Dispose", e);
            }
        }

        /// <summary>
        /// Looks the outlet up by number, posts the command outside _lock, and on success records
        /// the override, updates the outlet and sets the verify timer. An unknown number raises
        /// onError and nothing is sent.
        /// </summary>
        public void setOutlet(int outlet, bool on)
        {
            onConsole?.Invoke("SOLNOTECMibeTec setOutlet.  outlet = " + outlet + "  on = " + on);
            try
            {
                if (_close) { return; }
                MibeTecOutlet target;
                lock (_lock) { _outlets.TryGetValue(outlet, out target); }
                if (target == null) { onError?.Invoke("SOLNOTECMibeTec " + Address + " has no outlet " + outlet); return; }
                int generation;
                bool trigger = false;
                // Captured before the network call. Each later step checks it so that a Dispose
                // during the call stops the rest.
                generation = mGeneration;
                bool written; string reason;
                // Trimming slashes builds the path from the outlet's ApiId; for example an ApiId
                // of "/5/" with on gives "5/on".
                written = PostCommand(target.ApiId.Trim('/') + "/" + (on ? "on" : "off"), out reason);
                if (generation != mGeneration) { return; }
                if (written)
                {
                    lock (_lock)
                    {
                        // Re-checked under the lock: Dispose bumps the generation under the same lock,
                        // so a write that completed after it must not touch the next session's state.
                        if (generation != mGeneration) { return; }
                        _outletOverride[outlet] = on;
                        // Held over SetOutlets' merge for a while, not indefinitely.
                        _outletOverrideUntil[outlet] = DateTime.UtcNow.AddSeconds(10);
                        // The result decides whether onUpdate is raised, outside the lock, a few
                        // lines below.
                        trigger = target.SetLocal(on, target.Name);
                    }
                }
                // No override is recorded on rejection. Asking for an immediate poll makes the
                // outlet show the state the unit really has.
                if (!written) { onError?.Invoke("SOLNOTECMibeTec " + Address + " outlet " + outlet + " " + (on ? "on" : "off") + " was not accepted: " + reason); _polling?.PollNow(); return; }
                // Raised after _lock is released, as RaiseUpdates requires.
                if (trigger) { RaiseUpdates(new List<MibeTecOutlet> { target }); }
                lock (_lock)
                {
                    if (_close || generation != mGeneration) { return; }
                    _commandVerify?.Dispose();
                    // Replaces any verify timer still pending, so only the latest command's check
                    // runs. The timer's callback is VerifyCommand.
                    _commandVerify = new SOLNOTECTimer(VerifyCommand, 12, false, false);
                    _commandVerify.onConsole = onConsole;
                    _commandVerify.onException = onException;
                }
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECMibeTec setOutlet", e);
            }
        }
        /// <summary>
        /// Only requests an early poll. The override stays until SetOutlets sees its deadline
        /// pass.
        /// </summary>
        private void VerifyCommand()
        {
            onConsole?.Invoke("SOLNOTECMibeTec VerifyCommand");
            _polling?.PollNow();
        }
        /// <summary>
        /// POSTs "{}" as JSON and returns true only when the request succeeded and the body's flag
        /// is exactly true. Otherwise reason gets a readable cause: no client, no answer, a 403
        /// account message, another refused status, another failed status, or the body the unit
        /// sent back.
        /// </summary>
        private bool PostCommand(string path, out string reason)
        {
            onConsole?.Invoke("SOLNOTECMibeTec PostCommand  path = " + path);
            reason = string.Empty;
            lock (_httpLock)
            {
                var http = _http;
                if (http == null) { reason = "There is no entry on the network yet."; return false; }
                string text = http.postString(path, "application/json", null, "{}") ?? string.Empty;
                if (!http.Answered) { reason = http.NoAnswerReason; return false; }
                if (http.Outcome == HttpOutcome.Refused) { reason = http.Status == 403 ? "The account is not accepted here." : "HTTP " + http.Status; return false; }
                if (!http.Succeeded) { reason = "HTTP " + http.Status; return false; }
                bool? accepted = SOLNOTECJson.flag(SOLNOTECJson.parse(text));
                if (accepted != true) { reason = "The unit said: " + text.Trim(); }
                return accepted == true;
            }
        }

        /// <summary>Port 443, or useHttps, selects TLS; the standard port is left out of the URL.</summary>
        private SOLNOTECHttp CreateHttp(string host, int port, string username, string password, int seconds)
        {
            onConsole?.Invoke("SOLNOTECMibeTec CreateHttp  host = " + host + "  port = " + port);
            bool tls = useHttps || port == 443;
            int standard = tls ? 443 : 80;
            var http = new SOLNOTECHttp(false, true) { onConsole = onConsole, onException = onException };
            http.Link((tls ? "https" : "http") + "://" + host + (port == standard || port <= 0 ? string.Empty : ":" + port) + "/", Math.Max(1, seconds), "{}");
            http.AddBasicAuthentication(username, password);
            return http;
        }

        /// <summary>
        /// Turns Probe's short codes into sentences. Other reasons, such as "HTTP 500", pass
        /// through unchanged.
        /// </summary>
        private static string DescribeReason(string s) { switch (s) { case "noanswer": return "nothing answered the address"; case "badlogin": return "that account is not accepted"; case "notfound": return "it does not speak the /api this class needs"; case "outlets": return "it reports no outlets"; } return s; }

        /// <summary>Remember why this network entry cannot be used, and say so once.</summary>
        private void ReportFailure(int generation, string reason)
        {
            onConsole?.Invoke("SOLNOTECMibeTec ReportFailure  reason = " + reason + "  last = " + _lastReason + ".");
            if (generation != mGeneration || string.IsNullOrEmpty(reason) || reason == _lastReason) { return; }
            _lastReason = reason;
            if (reason == "badlogin") { onInvalidLogin?.Invoke(); return; }
            if (reason != "noanswer") { onError?.Invoke("Surge " + Address + " did not answer: " + DescribeReason(reason)); return; }
            if (!isLinked) { onInvalidIP?.Invoke(); }
        }

        /// <summary>Read the unit, remember what it said, then try to become a device.</summary>
        private bool Probe(int generation, out string reason)
        {
            onConsole?.Invoke("SOLNOTECMibeTec Probe  generation = " + generation.ToString());
            reason = string.Empty;
            try
            {
                string status;
                lock (_httpLock)
                {
                    var http = _http;
                    if (http == null) { return false; }
                    status = http.getString("/api/info", 1) ?? string.Empty;
                    // The outcome is read under _httpLock while this client is still the
                    // session's. Parsing happens after the lock is released.
                    if (!http.Answered) { reason = "noanswer"; }
                    else if (http.Outcome == HttpOutcome.Refused) { reason = "badlogin"; }
                    else if (!http.Succeeded) { reason = http.Status == 404 ? "notfound" : "HTTP " + http.Status; }
                }
                if (generation != mGeneration) { return false; }
                JObject body = reason == string.Empty ? SOLNOTECJson.obj(SOLNOTECJson.parse(status)) : null;
                // An answer that succeeds but is not a JSON object counts as "notfound".
                if (reason == string.Empty && body == null) { reason = "notfound"; }
                // Each failure marks the unit offline and its available outlets unavailable.
                if (reason != string.Empty) { SetAvailability(false); return false; }
                SetIdentity(body);
                if (!SetOutlets(generation, body))
                {
                    if (generation != mGeneration) { return false; }
                    reason = "outlets";
                    SetAvailability(false);
                    return false;
                }
                // Checked again because a Dispose during the merge must stop the link from coming
                // up.
                if (_close || generation != mGeneration) { return false; }
                _lastReason = string.Empty;
                // Before the first link, isLinked is false, so this marks outlets available
                // without announcing them, and BeginLink then announces all of them.
                SetAvailability(true);
                if (!isLinked) { BeginLink(generation); }
                onStatus?.Invoke(this);
                return true;
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECMibeTec Probe", e);
            }
            return false;
        }
        /// <summary>
        /// Each field keeps its previous value when the answer leaves it out. MAC takes the whole
        /// interfaces[0] token, and voltage falls back to input_voltage when voltage is missing.
        /// </summary>
        private void SetIdentity(JObject r)
        {
            onConsole?.Invoke("SOLNOTECMibeTec SetIdentity");
            JObject location = SOLNOTECJson.obj(SOLNOTECJson.get(r, "devices", "0"));
            JObject environment = SOLNOTECJson.obj(SOLNOTECJson.get(location, "environment"));
            JToken firstInterface = SOLNOTECJson.get(r, "interfaces", "0");
            string units = SOLNOTECJson.text(SOLNOTECJson.get(r, "temperature_unit"), string.Empty, true);
            Model = SOLNOTECJson.text(SOLNOTECJson.get(r, "model"), Model, true);
            SerialNumber = SOLNOTECJson.text(SOLNOTECJson.get(r, "serial_number"), SerialNumber, true);
            FirmwareVersion = SOLNOTECJson.text(SOLNOTECJson.get(r, "firmware_version"), FirmwareVersion, true);
            MAC = SOLNOTECJson.text(firstInterface, MAC, true);
            SetName(SOLNOTECJson.text(SOLNOTECJson.get(location, "name"), Name, true));
            if (units != string.Empty) { SetTemperatureUnits(units); }
            if (environment != null)
            {
                double? voltage = SOLNOTECJson.number(SOLNOTECJson.get(environment, "voltage"), false);
                SetVoltage(voltage.HasValue ? voltage : SOLNOTECJson.number(SOLNOTECJson.get(environment, "input_voltage"), false));
                SetCurrent(SOLNOTECJson.number(SOLNOTECJson.get(environment, "amps"), false));
                SetPower(SOLNOTECJson.number(SOLNOTECJson.get(environment, "power"), false));
                SetEnergy(SOLNOTECJson.number(SOLNOTECJson.get(environment, "energy"), false));
                SetTemperature(SOLNOTECJson.number(SOLNOTECJson.get(environment, "temperature"), false));
            }
            onConsole?.Invoke("SOLNOTECMibeTec " + Model + " \"" + Name + "\"  firmware " + FirmwareVersion + "  /  " + MAC + "  /  "
                + (Voltage.HasValue ? Voltage.Value.ToString(CultureInfo.InvariantCulture) : null) + " V  "
                + (Power.HasValue ? Power.Value.ToString(CultureInfo.InvariantCulture) : null) + " W");
        }

        /// <summary>Merge the outlets of one answer.  Returns false when the answer names none.</summary>
        private bool SetOutlets(int generation, JObject r)
        {
            onConsole?.Invoke("SOLNOTECMibeTec SetOutlets");
            List<JObject> entities = new List<JObject>();
            int i;
            JArray devices = SOLNOTECJson.array(SOLNOTECJson.get(r, "devices"));
            if (devices != null)
            {
                foreach (JToken token in devices)
                {
                    JArray children = SOLNOTECJson.array(SOLNOTECJson.get(token, "outlets"));
                    if (children == null) { continue; }
                    foreach (JToken child in children)
                    {
                        JObject d = SOLNOTECJson.obj(child);
                        string type = SOLNOTECJson.text(SOLNOTECJson.get(d, "type"), "outlet", true);
                        // Entries with no id, or whose type lacks "outlet", are skipped. A missing
                        // type counts as "outlet".
                        if (d == null || SOLNOTECJson.text(SOLNOTECJson.get(d, "id"), string.Empty, true) == string.Empty || type.IndexOf("outlet", StringComparison.OrdinalIgnoreCase) < 0) { continue; }
                        entities.Add(d);
                    }
                }
            }
            List<MibeTecOutlet> changed = new List<MibeTecOutlet>();
            List<MibeTecOutlet> added = new List<MibeTecOutlet>();
            lock (_lock)
            {
                // A Dispose that ran between this parse and here must not be repopulated
                // from an answer it has already abandoned.
                if (generation != mGeneration) { return false; }
                for (i = 0; i < entities.Count; i++)
                {
                    int index = i + 1;
                    JObject d = entities[i];
                    string id   = SOLNOTECJson.text(SOLNOTECJson.get(d, "id"), string.Empty, true);
                    string name = SOLNOTECJson.text(SOLNOTECJson.get(d, "name"), string.Empty, true);
                    DateTime until;
                    long? present_value = SOLNOTECJson.whole(SOLNOTECJson.get(d, "present_value"), false);
                    // On only when present_value is exactly 1. A missing or any other value reads
                    // as off.
                    bool on = present_value == 1;
                    MibeTecOutlet outlet;
                    if (_outlets.TryGetValue(index, out outlet) && outlet.ApiId != id)
                    {
                        onConsole?.Invoke("SOLNOTECMibeTec outlet " + index + " is now " + id + " (was " + outlet.ApiId + ")");
                        outlet.SetApiId(id);
                    }
                    if (outlet == null) { outlet = new MibeTecOutlet(this, index, id); outlet.onConsole = onConsole; outlet.isAvailable = true; _outlets[index] = outlet; added.Add(outlet); }
                    // Within the window the commanded state wins. If "on" was sent and a poll 3
                    // seconds later reads 0, on is reported. A poll 11 seconds later that reads 0
                    // removes the override and reports off.
                    if (_outletOverrideUntil.TryGetValue(index, out until))
                    {
                        bool pending = _outletOverride[index];
                        if (DateTime.UtcNow >= until) { _outletOverride.Remove(index); _outletOverrideUntil.Remove(index); }
                        else if (on != pending) { onConsole?.Invoke("SOLNOTECMibeTec outlet " + index + " reads " + on + " while the command pending for it is " + pending); on = pending; }
                    }
                    if (outlet.SetLocal(on, name)) { changed.Add(outlet); }
                }
                // Updated before the surplus check, which marks every available outlet numbered
                // above it unavailable and announces it.
                _outletCount = entities.Count;
                // An outlet above the count can only be after an entity went away.
                foreach (MibeTecOutlet surplus in _outlets.Where(a => a.Key > _outletCount && a.Value.isAvailable).Select(a => a.Value)) { onConsole?.Invoke("SOLNOTECMibeTec outlet " + surplus.Number + " is no longer reported"); surplus.isAvailable = false; changed.Add(surplus); }
            }
            // New outlets are announced here only once the link is up; before that BeginLink
            // announces them. Removing added from changed keeps a new outlet from getting both
            // onAdd and onUpdate in one pass.
            if (isLinked) { foreach (MibeTecOutlet o in added) { onAdd?.Invoke(o); } }
            RaiseUpdates(changed.Except(added).ToList());
            // False when no entities were found, even though the surplus outlets were still marked
            // unavailable above.
            return entities.Count > 0;
        }
        /// <summary>Marks the link up once and announces every outlet it has.</summary>
        private void BeginLink(int generation)
        {
            onConsole?.Invoke("SOLNOTECMibeTec BeginLink  Name = " + Name + "  Model = " + Model + "  count = " + _outlets.Count.ToString());
            List<MibeTecOutlet> outlets;
            lock (_lock)
            {
                if (isLinked || generation != mGeneration) { return; }
                isLinked = true;
                outlets = _outlets.OrderBy(i => i.Key).Select(i => i.Value).ToList();
            }
            foreach (MibeTecOutlet o in outlets) { onAdd?.Invoke(o); }
        }
        /// <summary>Call with the lock released.</summary>
        private void RaiseUpdates(List<MibeTecOutlet> rows)
        {
            onConsole?.Invoke("SOLNOTECMibeTec RaiseUpdates  rows = " + rows.Count.ToString() + "  isLinked = " + isLinked.ToString());
            if (!isLinked) { return; }
            foreach (MibeTecOutlet r in rows) { onUpdate?.Invoke(r); }
        }

        /// <summary>Link up, or off.  The outlets that change with it are announced with the lock released.</summary>
        private void SetAvailability(bool up)
        {
            onConsole?.Invoke("SOLNOTECMibeTec SetAvailability  up = " + up.ToString());
            isOnline = up;
            List<MibeTecOutlet> affected;
            lock (_lock)
            {
                affected = _outlets.Values.Where(o => o.isAvailable != up && (!up || o.Number <= _outletCount)).ToList();
            }
            foreach (MibeTecOutlet o in affected) { o.isAvailable = up; }
            RaiseUpdates(affected);
        }
    }
}
