/*
 * Reads new lines from game journal files in a folder and uploads chosen events to one of several
 * community services picked by the service string ("inara", "edsm", "eddn", "edastro" or
 * "canonn"). A background thread runs Pump, waiting five seconds between passes. Each pass reads
 * the settings stored by Configure, refreshes the service's event filter where it uses one, and
 * has Scan append new journal lines to a persistent queue using per-file byte cursors. Send then
 * posts the head of that queue through the Transport delegate. Cursors, queue, counters and
 * backoff all live in one State object that Atomic writes to disk after each step, so a restart
 * resumes where it stopped. Failures go through Retry, and Publish refreshes the snapshot that
 * Report hands to other threads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
/// <summary>
/// Each instance serves a single service and a single state file. The worker thread reads and
/// writes state without taking the lock; only the settings and the report snapshot are shared with
/// other threads.
/// </summary>
internal sealed class DirectSyncWorker : IDisposable {
    /// <summary>
    /// A null body means a GET and any other body means a POST, as Request implements it. The
    /// constructor accepts a replacement, so calls can be routed through code other than the HTTP
    /// client.
    /// </summary>
    internal delegate WireResult Transport(string url, string body);
    readonly string service, folder, file;
    readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 67108864 };
    /// <summary>
    /// Guards hasConfiguration, desired, commander, configurationKey and report, which Configure
    /// and Report reach from other threads while the worker thread runs Pump.
    /// </summary>
    readonly object gate = new object();
    readonly CancellationTokenSource cancel;
    readonly HttpClient client;
    readonly Transport transport;
    Thread thread;
    State state = new State();
    ThirdPartySync.Preference desired = new ThirdPartySync.Preference();
    /// <summary>
    /// configurationKey is written by Configure. appliedKey is the key the last Pump acted on; when
    /// the two differ, Pump clears the failure count and backoff.
    /// </summary>
    string commander = "", configurationKey = "", appliedKey = "";
    string reportedRevision = "";
    /// <summary>
    /// Once storageFailed is set, in the constructor or after a failed save in Pump, every later
    /// Pump stops at the "storage" code and never writes the state file again.
    /// </summary>
    bool storageFailed, hasConfiguration, paused;
    Dictionary<string, object> report = new Dictionary<string, object>();
    /// <summary>
    /// The clock can be swapped out. Every backoff, age and freshness check reads it, but the
    /// ten-second send window in Pump uses DateTime.UtcNow directly.
    /// </summary>
    internal Func<DateTime> Clock = () => DateTime.UtcNow;
    /// <summary>
    /// Holds a running picture of the session, rebuilt line by line by ContextEvent for each
    /// journal file. A JSON copy of it is stored with each queued entry, so a later send sees the
    /// context as it was when the line was read.
    /// </summary>
    internal sealed class Context {
        public string commander = "", fid = "", gameVersion = "", gameBuild = "", system = "", station = "", ship = "", gameMode = "", body = "";
        public object shipId, coordinates, systemAddress, marketId, latitude, longitude;
        public bool odyssey, crew, horizons;
        public double? credits;
        public Dictionary<string, Dictionary<string, double>> inventory = new Dictionary<string, Dictionary<string, double>>();
        public Dictionary<string, double> cargo;
    }
    /// <summary>
    /// offset is the byte position just after the last complete line handled in that file. context
    /// is the session picture built from every line read so far.
    /// </summary>
    internal sealed class Cursor { public long offset; public Context context = new Context(); }
    /// <summary>
    /// journal holds the raw event. eddn is filled only for the "eddn" service and events only for
    /// "inara", where it holds the mapped operations that are still unsent.
    /// </summary>
    internal sealed class Entry { public string file;
        public Dictionary<string, object> journal, eddn;
        public Context context; public List<Dictionary<string, object>> events; }
    /// <summary>
    /// Serialized whole to the state file. revision and commander record which settings and
    /// commander the cursors and queue belong to.
    /// </summary>
    internal sealed class State {
        public string revision = "", commander = "", code = "off", lastSuccess, nextRetry;
        public Dictionary<string, Cursor> files = new Dictionary<string, Cursor>();
        public List<Entry> queue = new List<Entry>();
        public long sent, rejected, skipped = 0;
        public string lastObservation;
        /// <summary>
        /// mappingVersion gates the one-time queue migration in the constructor. failures counts
        /// consecutive failed passes for Retry's backoff and is capped at 10 there.
        /// </summary>
        public int mappingVersion, failures, httpStatus, journalErrors, providerCode;
        /// <summary>
        /// Holds dedupe keys: a SHA-256 of the payload for "eddn" and a composite text key for
        /// "canonn". The "eddn" path drops the oldest key once the list passes 10000 entries.
        /// </summary>
        public List<string> seen = new List<string>();
        public string historyId = "";
        /// <summary>
        /// Each definition is a set of key/value pairs. CanonnAllowed accepts an event when every
        /// pair in at least one definition matches it.
        /// </summary>
        public List<Dictionary<string, object>> canonnFilter = new List<Dictionary<string, object>>();
        /// <summary>
        /// Event names fetched for "edsm" and "edastro". Scan treats them as names to drop for
        /// "edsm" and as the only names to keep for "edastro".
        /// </summary>
        public List<string> filter = new List<string>();
        public string filterAt;
        /// <summary>
        /// historyScanned is set once a history pass finishes with no journal errors. historyDone
        /// is set once the queue it produced has drained.
        /// </summary>
        public bool historyScanned, historyDone;
        public int historyFiles, historyTotal;
    }
    /// <summary>
    /// retryAfter is whole seconds taken from the response's Retry-After header, or 0 when the
    /// header is absent.
    /// </summary>
    internal sealed class WireResult { public int status, retryAfter; public string body; }

    /// <summary>
    /// Loads the saved state and migrates an old "inara" queue, then publishes. Any load or
    /// migration failure leaves a fresh State with code "storage" and sets storageFailed.
    /// </summary>
    internal DirectSyncWorker(string service, string folder, string file, CancellationToken token,
            Transport transport = null) {
        this.service = service;
        this.folder = folder;
        this.file = file;
        // Linked to the caller's token so that Dispose can cancel this worker alone without
        // cancelling the caller's token.
        cancel = CancellationTokenSource.CreateLinkedTokenSource(token);
        // With redirects off, a 3xx answer comes back as its own status. Send then counts it as a
        // failure, because it throws on any status outside 200–299.
        client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(30) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("FieldAtlas/S-1.0.0");
        this.transport = transport ?? Request;
        try {
            if (File.Exists(file)) {
                state = json.Deserialize<State>(File.ReadAllText(file));
                // Turns a file that parses to null, or lacks files or queue, into an exception so
                // the catch below handles it like corrupt JSON.
                if (state == null || state.files == null || state.queue == null) throw new Exception();
            }
            // The migration removes queued "inara" inventory operations whose items carry itemType
            // Raw, Manufactured or Encoded, counts them as skipped, and raises mappingVersion to 4
            // so it never runs again.
            if (service == "inara" && state.mappingVersion < 4) {
                foreach (var entry in state.queue.Where(e => e.events != null)) {
                    var count = entry.events.Count;
                    // && binds tighter than ||, so an event survives if it is neither of the two
                    // inventory operations, or if none of its eventData items has one of the three
                    // item types.
                    entry.events = entry.events.Where(e => Str(e, "eventName") != "resetCommanderInventory" &&
                        Str(e, "eventName") != "setCommanderInventory" || !Items(Val(e, "eventData")).Select(Obj)
                            .Any(x => new[] { "Raw", "Manufactured", "Encoded" }.Contains(Str(x, "itemType")))).ToList();
                    state.skipped += count - entry.events.Count;
                }
                // Entries whose operations were all removed are dropped, so Send never meets an
                // empty entry.
                state.queue.RemoveAll(e => e.events == null || e.events.Count == 0);
                state.mappingVersion = 4;
                Save();
            }
        } catch { storageFailed = true; state = new State { code = "storage" }; }
        Publish();
    }
    /// <summary>
    /// The thread is a background thread, so it does not keep the process alive. Dispose waits for
    /// it.
    /// </summary>
    internal void Start() { thread = new Thread(Loop) { IsBackground = true, Name = "Field Atlas " + service + " uploads" }; thread.Start(); }
    /// <summary>
    /// The key combines every preference field with the commander name. Pump captures the key at
    /// the start of a pass and checks it again under the lock before each send, so a change made
    /// mid-pass stops that pass before anything more is sent.
    /// </summary>
    internal void Configure(string name, ThirdPartySync.Preference preference) {
        lock (gate) {
            hasConfiguration = true;
            desired = preference;
            commander = name ?? "";
            configurationKey = PreferenceKey(preference) + "|" + commander;
        } }
    /// <summary>
    /// Any change to any listed field gives a different key. For example, only toggling enabled
    /// turns "…|True|…" into "…|False|…".
    /// </summary>
    static string PreferenceKey(ThirdPartySync.Preference p) {
        return p.revision + "|" + p.enabled + "|" + p.since + "|" + p.apiKey + "|" + p.commanderName + "|" + p.historyId + "|" + p.station + "|" + p.exploration;
    }
    /// <summary>
    /// Returns a shallow copy, so callers can change it without touching the snapshot that Publish
    /// replaces.
    /// </summary>
    internal Dictionary<string, object> Report() { lock (gate) return new Dictionary<string, object>(report); }
    /// <summary>
    /// Writes a diagnostic line, then swaps in a new report dictionary under the lock rather than
    /// editing the old one, so a Report call never sees a half-built snapshot.
    /// </summary>
    void Publish() {
        ThirdPartySync.Diagnostic("direct-sync", service + " state=" + state.code + " paused="
            + paused + " pending=" + state.queue.Count + " sent=" + state.sent + " HTTP=" + state.httpStatus
            + " provider=" + state.providerCode);
        lock (gate) report = new Dictionary<string, object> { { "revision", reportedRevision }, { "code", state.code }, { "paused", paused }, { "pending", state.queue.Count },
            { "sent", state.sent }, { "rejected", state.rejected }, { "skipped", state.skipped }, { "lastObservation", state.lastObservation },
            { "capability", service == "eddn" ? "eddn-v1" : "community-v4" },
            { "lastSuccess", state.lastSuccess }, { "nextRetry", state.nextRetry }, { "httpStatus", state.httpStatus },
            { "providerCode", state.providerCode }, { "historyId", state.historyId }, { "historyScanned", state.historyScanned },
            { "historyDone", state.historyDone }, { "historyFiles", state.historyFiles }, { "historyTotal", state.historyTotal } };
    }
    /// <summary>
    /// Writes the data to a sibling ".tmp" file and flushes it to disk. Only then does it swap that
    /// file in with File.Replace, or with File.Move when no earlier file exists, so the target
    /// holds either the old content or the new.
    /// </summary>
    internal static void Atomic(string file, byte[] data) {
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        using (var stream = new FileStream(file + ".tmp", FileMode.Create, FileAccess.Write, FileShare.None)) {
            stream.Write(data, 0, data.Length); stream.Flush(true); }
        // File.Replace is given no backup path, so no backup copy of the old state is kept.
        if (File.Exists(file)) File.Replace(file + ".tmp", file, null);
        else File.Move(file + ".tmp", file);
    }
    void Save() { Atomic(file, Encoding.UTF8.GetBytes(json.Serialize(state))); }
    /// <summary>
    /// Every service except "edsm" gets the JSON body as is. For "edsm", each top-level key becomes
    /// a form field: string values are sent raw, other values as JSON, and null values are left
    /// out. For example, {"a":"x y","n":[1]} becomes "a=x+y&amp;n=%5B1%5D".
    /// </summary>
    internal static HttpContent RequestContent(string service, string body) {
        if (service != "edsm") return new StringContent(body, Encoding.UTF8, "application/json");
        var serializer = new JavaScriptSerializer { MaxJsonLength = 67108864 };
        var values = serializer.Deserialize<Dictionary<string, object>>(body);
        var form = string.Join("&", values.Where(p => p.Value != null)
            .Select(p => WebUtility.UrlEncode(p.Key) + "=" + WebUtility.UrlEncode(
                p.Value is string ? (string)p.Value : serializer.Serialize(p.Value))));
        return new StringContent(form, Encoding.UTF8) {
            Headers = { ContentType = new MediaTypeHeaderValue("application/x-www-form-urlencoded") }
        };
    }
    /// <summary>
    /// Blocks until the response arrives and honours the worker's cancellation token. A response
    /// body longer than 4194304 characters throws.
    /// </summary>
    WireResult Request(string url, string body) {
        using (var message = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, url)) {
            message.Version = HttpVersion.Version11;
            if (body != null) message.Content = RequestContent(service, body);
            using (var response = client.SendAsync(message, cancel.Token).GetAwaiter().GetResult()) {
            var text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            if (text.Length > 4194304) throw new Exception();
            // Retry-After may be a delta or a date. A date is turned into seconds from now, and
            // the result is floored at 0 and truncated. For example, a date 90.7 s ahead gives 90,
            // and a date in the past gives 0.
            return new WireResult { status = (int)response.StatusCode, body = text,
                retryAfter = response.Headers.RetryAfter == null ? 0 :
                    (int)Math.Max(0, response.Headers.RetryAfter.Delta.HasValue ? response.Headers.RetryAfter.Delta.Value.TotalSeconds :
                        (response.Headers.RetryAfter.Date.Value - DateTimeOffset.UtcNow).TotalSeconds) };
            } }
    }
    /// <summary>
    /// An unexpected exception from Pump marks the state "storage" but keeps the loop going.
    /// Cancellation ends it, whether it surfaces as an exception or during the five-second wait.
    /// </summary>
    void Loop() {
        while (!cancel.IsCancellationRequested) {
            try { Pump(ThirdPartySync.AutomaticWorkAllowed()); }
            catch (OperationCanceledException) { break; }
            catch { state.code = "storage"; Publish(); }
            if (cancel.Token.WaitHandle.WaitOne(5000)) break;
        }
    }
    /// <summary>
    /// The order of checks matters. It is: settings present, storage usable, owner reset, enabled,
    /// credentials, start time, history reset, pause, filter refresh, scan, backoff, then send.
    /// Each early return publishes the code it set.
    /// </summary>
    internal void Pump(bool allowLive = true) {
        paused = false;
        ThirdPartySync.Preference preference;
        string name, key;
        lock (gate) {
            // Until Configure has been called once, nothing is read or sent.
            if (!hasConfiguration) { state.code = "waiting"; Publish(); return; }
            preference = desired; name = commander; key = configurationKey;
        }
        if (storageFailed) { state.code = "storage"; Publish(); return; }
        // A change of revision or commander (compared without case) discards the whole saved
        // state, including the queue and the file cursors. A blank name, as while the game sits at
        // its main menu, is no change.
        if (!string.IsNullOrWhiteSpace(name) && (state.revision != preference.revision || !string.Equals(state.commander, name, StringComparison.OrdinalIgnoreCase))) {
            // A fresh state starts at mappingVersion 4, so the constructor's migration never runs
            // on a queue built under the current mapping.
            state = new State { revision = preference.revision, commander = name, mappingVersion = 4 };
            Save(); }
        // A settings change clears the backoff, so new credentials or options are tried on this
        // pass instead of after the old wait.
        if (appliedKey != "" && appliedKey != key) { state.failures = 0; state.nextRetry = null; }
        appliedKey = key;
        reportedRevision = preference.revision;
        if (!preference.enabled) {
            // Turning the service off throws away the queued observations. The file cursors
            // remain, so anything already read is not read again.
            if (state.queue.Count > 0) { state.queue.Clear(); Save(); }
            state.code = "off"; Publish(); return;
        }
        // A commander name is needed for every service. An API key is needed only for services
        // other than "edastro", "canonn" and "eddn".
        if (string.IsNullOrWhiteSpace(name) || service != "edastro" && service != "canonn" && service != "eddn"
                && string.IsNullOrWhiteSpace(preference.apiKey)) { state.code = "credentials"; Publish(); return; }
        DateTime since;
        // An unparsable start time keeps the worker at "waiting" and reads no journal at all.
        if (!DateTime.TryParse(preference.since, null, DateTimeStyles.RoundtripKind, out since)) {
            state.code = "waiting"; Publish(); return; }
        if (service == "canonn" && !string.IsNullOrEmpty(preference.historyId) && state.historyId != preference.historyId) {
            state.historyId = preference.historyId;
            state.historyScanned = false;
            state.historyDone = false;
            state.historyFiles = 0;
            state.historyTotal = 0;
            // Clearing the cursors makes the history pass in Scan read every journal file from its
            // first byte.
            state.files.Clear();
            Save();
        }
        // While automatic work is not allowed, "eddn" keeps going, and "canonn" keeps going only
        // while a history pass is unfinished. Every other service pauses. Even when "eddn"
        // continues, it does not scan, but it still sends what is queued.
        if (!allowLive && service != "eddn" && (service != "canonn" || string.IsNullOrEmpty(state.historyId) || state.historyDone)) {
            paused = true;
            Publish();
            return;
        }
        // Captured once before the filter fetches, so no filter is fetched while a backoff is
        // still running.
        var retryWait = Parse(state.nextRetry) > Clock();
        // The "canonn" whitelist is fetched again when it is missing or more than a day old. For
        // example, a filterAt two days back triggers a fetch. A failed fetch backs off and skips
        // the rest of the pass.
        if (service == "canonn" && (state.filterAt == null || Parse(state.filterAt).AddDays(1) < Clock())) {
            if (retryWait) { Publish(); return; }
            try {
                var result = transport("https://us-central1-canonn-api-236217.cloudfunctions.net/postEventWhitelist", null);
                state.httpStatus = result.status;
                if (result.status != 200) throw new Exception();
                var rules = json.Deserialize<List<Dictionary<string, object>>>(result.body);
                if (rules == null || rules.Count == 0) throw new Exception();
                // A rule's definition may arrive as a JSON string or as an object. Both become a
                // dictionary, and an empty or unparsable one rejects the whole fetch.
                var definitions = rules.Select(r => Val(r, "definition") is string
                    ? json.Deserialize<Dictionary<string, object>>(Str(r, "definition")) : Obj(Val(r, "definition"))).ToList();
                if (definitions.Any(d => d == null || d.Count == 0)) throw new Exception();
                state.canonnFilter = definitions;
                state.filterAt = Clock().ToString("o");
                Save();
            } catch { Retry("filter"); Publish(); return; }
        }
        // For "edsm" and "edastro", the filter list is refreshed daily. An empty list, or one with
        // a blank name, counts as a failed fetch.
        if (service != "inara" && service != "canonn" && service != "eddn" && (state.filterAt == null
                || Parse(state.filterAt).AddDays(1) < Clock()) && !retryWait) {
            try {
                var result = transport(service == "edsm" ? "https://www.edsm.net/api-journal-v1/discard"
                    : "https://edastro.com/api/accepting", null);
                state.httpStatus = result.status;
                if (result.status != 200) throw new Exception();
                var events = json.Deserialize<List<string>>(result.body);
                if (events == null || events.Count == 0 || events.Any(v => string.IsNullOrWhiteSpace(v))) throw new Exception();
                state.filter = events;
                state.filterAt = Clock().ToString("o");
                Save();
            } catch { Retry("filter"); Publish(); return; }
        }
        // Without any fetched filter these services cannot pick events, so they wait. A filter
        // older than a day is still used while a refresh is backing off.
        if (service != "inara" && service != "canonn" && service != "eddn" && state.filterAt == null) { state.code = "filter"; Publish(); return; }
        // The state is saved even after a partial scan, so cursors keep every line already
        // handled. A scan failure sets "journal", and a save failure after that sets
        // storageFailed.
        try { if (allowLive || service != "eddn") Scan(since.ToUniversalTime()); Save(); }
        catch { state.code = "journal"; try { Save(); } catch { storageFailed = true; state.code = "storage"; } Publish(); return; }
        // Scanning runs even during backoff, so the queue keeps filling, but nothing is sent until
        // nextRetry has passed.
        if (Parse(state.nextRetry) > Clock()) { Publish(); return; }
        if (state.queue.Count == 0) {
            paused = !allowLive;
            state.code = state.journalErrors > 0 ? "journal" : state.rejected > 0 ? "rejected" : "watching";
            state.nextRetry = null;
            // An empty queue after a finished history scan means everything from it has been sent.
            if (state.historyScanned) { state.historyDone = true; Save(); }
            Publish(); return; }
        // Configure may have changed the settings during the scan. Sending with the old API key or
        // options is then abandoned, and the next pass uses the new ones.
        lock (gate) if (configurationKey != key) return;
        state.code = "sending"; state.httpStatus = 0; state.providerCode = 0; Publish();
        try {
            var batchStart = DateTime.UtcNow;
            var sendCutoff = batchStart.AddSeconds(10);
            // "eddn" may send up to ten single-entry requests per pass and other services one
            // batch. The loop stops once ten seconds have gone by.
            var maximumRequests = service == "eddn" ? 10 : 1;
            for (var request = 0; request < maximumRequests && state.queue.Count > 0; request++) {
                lock (gate) if (configurationKey != key) return;
                Send(preference);
                Save();
                if (DateTime.UtcNow >= sendCutoff) break;
            }
            state.failures = 0;
            // Paces the next send through nextRetry: 60 s for "inara" and 10 s otherwise. Passes
            // that come sooner stop at the backoff check after scanning.
            state.nextRetry = Clock().AddSeconds(service == "inara" ? 60 : 10).ToString("o");
            if (state.historyScanned && state.queue.Count == 0) state.historyDone = true;
            Save();
        } catch (OperationCanceledException) { if (cancel.IsCancellationRequested) throw; Retry("retry"); }
        catch { Retry(service == "edsm" ? state.providerCode == 203 ? "credentials"
                : state.httpStatus == 401 || state.httpStatus == 403 ? "access" : state.providerCode >= 200 && state.providerCode < 300 ? "request"
                : "retry" : state.httpStatus == 401 || state.httpStatus == 403 ? "credentials" : "retry"); }
        Publish();
    }
    /// <summary>
    /// The wait is base × 2^(failures−1), capped at 1800 s, with a base of 60 s for "eddn" and 30 s
    /// otherwise. For example, failures 1, 2, 3 give 30, 60, 120 s. nextRetry only moves later, so
    /// a longer wait already set from Retry-After is kept.
    /// </summary>
    void Retry(string code) {
        state.code = code; state.failures = Math.Min(state.failures + 1, 10);
        var wait = Clock().AddSeconds(Math.Min(1800, (service == "eddn" ? 60 : 30) * Math.Pow(2, state.failures - 1)));
        if (Parse(state.nextRetry) < wait) state.nextRetry = wait.ToString("o");
        try { Save(); } catch { state.code = "storage"; } }
    /// <summary>
    /// A null or unparsable value gives DateTime.MinValue, so a missing nextRetry or filterAt
    /// counts as long past.
    /// </summary>
    internal static DateTime Parse(string value) { DateTime result; return DateTime.TryParse(value, null, DateTimeStyles.RoundtripKind, out result) ? result.ToUniversalTime() : DateTime.MinValue; }
    /// <summary>
    /// These helpers read the loosely typed results of JavaScriptSerializer. A missing key gives
    /// null, a non-dictionary gives an empty dictionary, a non-list gives no items, and a
    /// non-number gives 0.
    /// </summary>
    internal static Dictionary<string, object> Obj(object value) { return value as Dictionary<string, object> ?? new Dictionary<string, object>(); }
    internal static object Val(Dictionary<string, object> o, string key) { object v; return o.TryGetValue(key, out v) ? v : null; }
    internal static string Str(Dictionary<string, object> o, string key) { return Convert.ToString(Val(o, key), CultureInfo.InvariantCulture); }
    /// <summary>
    /// A string is also IEnumerable, so a string value yields its characters.
    /// </summary>
    internal static IEnumerable<object> Items(object v) { return (v as IEnumerable ?? new object[0]).Cast<object>(); }
    internal static double Num(object v) { double d; return double.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : 0; }
    internal static bool Live(Context c) { return c.gameMode != "CQC" && !c.gameVersion.ToLowerInvariant().Contains("beta") && Version.TryParse(c.gameVersion.Split(' ')[0], out Version v) && v.Major >= 4; }
    /// <summary>
    /// The order of these steps matters. A jump or Location first clears the body, station and
    /// coordinates, and only then do StarPos, SystemAddress, Body and StationName fill them from
    /// the same event. For example, a Location while docked ends with both body and station set.
    /// </summary>
    internal static void ContextEvent(Context c, Dictionary<string, object> e) {
        var ev = Str(e, "event");
        if (ev == "Fileheader") { c.gameVersion = Str(e, "gameversion"); c.gameBuild = Str(e, "build"); }
        if (ev == "Commander" || ev == "LoadGame") {
            c.commander = Str(e, ev == "Commander" ? "Name" : "Commander");
            if (e.ContainsKey("FID")) c.fid = Str(e, "FID");
            if (e.ContainsKey("Odyssey")) c.odyssey = Equals(Val(e, "Odyssey"), true);
            if (e.ContainsKey("Horizons")) c.horizons = Equals(Val(e, "Horizons"), true); }
        if (ev == "LoadGame") c.gameMode = Str(e, "GameMode");
        if (ev == "JoinACrew") c.crew = true;
        if (ev == "QuitACrew" || ev == "LoadGame") c.crew = false;
        if (e.ContainsKey("StarSystem") && (ev == "Location" || ev == "FSDJump" || ev == "CarrierJump")) {
            c.body = ""; c.latitude = null; c.longitude = null; c.coordinates = null;
            c.system = Str(e, "StarSystem"); c.station = ""; c.marketId = null; }
        if (e.ContainsKey("StarPos")) c.coordinates = Val(e, "StarPos");
        if (e.ContainsKey("SystemAddress") && (ev == "Location" || ev == "FSDJump" || ev == "CarrierJump")) c.systemAddress = Val(e, "SystemAddress");
        if (ev == "ApproachBody" || ev == "Touchdown" || ev == "Location" || ev == "SupercruiseExit") {
            c.body = Str(e, "Body"); c.latitude = Val(e, "Latitude"); c.longitude = Val(e, "Longitude"); }
        if (ev == "LeaveBody" || ev == "SupercruiseEntry") { c.body = ""; c.latitude = null; c.longitude = null; }
        if (ev == "Undocked") { c.station = ""; c.marketId = null; }
        if (e.ContainsKey("StationName")) c.station = Str(e, "StationName");
        if (e.ContainsKey("MarketID")) c.marketId = Val(e, "MarketID");
        if ((ev == "LoadGame" || ev == "Loadout" || ev == "SetUserShipName") && e.ContainsKey("Ship")) { c.ship = Str(e, "Ship"); c.shipId = Val(e, "ShipID"); }
        if (ev == "ShipyardSwap" || ev == "ShipyardNew") { c.ship = Str(e, "ShipType"); c.shipId = Val(e, "ShipID"); }
    }
    /// <summary>
    /// Makes a deep copy through a JSON round trip, with inventory set empty for the duration so
    /// queued copies do not carry it. The finally block puts the original back even if
    /// serialization throws.
    /// </summary>
    Context CopyContext(Context c) {
        var inventory = c.inventory;
        c.inventory = new Dictionary<string, Dictionary<string, double>>();
        try { return json.Deserialize<Context>(json.Serialize(c)); }
        finally { c.inventory = inventory; }
    }
    /// <summary>
    /// Files are read in ordinal name order, each from its cursor, one newline-ended line at a
    /// time. The pass stops early on cancellation or once the queue holds 2000 entries.
    /// </summary>
    void Scan(DateTime since) {
        state.journalErrors = 0;
        var historical = service == "canonn" && !string.IsNullOrEmpty(state.historyId) && !state.historyScanned;
        var files = Directory.GetFiles(folder, "Journal*.log").OrderBy(p => p, StringComparer.Ordinal).ToArray();
        if (historical) {
            // A history pass replaces since with a fixed early moment, so both the file-age check
            // and the entry-time check admit every file and entry.
            since = new DateTime(2014, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            state.historyFiles = 0;
            state.historyTotal = files.Length;
        }
        // A local set mirrors state.seen for fast lookups. Both are updated when a key is added.
        var seen = new HashSet<string>(state.seen ?? new List<string>());
        foreach (var path in files) {
            if (cancel.IsCancellationRequested || state.queue.Count >= 2000) return;
            var name = Path.GetFileName(path);
            // Untracked files last written more than five minutes before since are skipped. For
            // example, with since at 12:00, a file written at 11:54 is skipped and one written at
            // 11:56 is read. Tracked files are always reopened.
            if (!state.files.ContainsKey(name) && File.GetLastWriteTimeUtc(path) < since.AddMinutes(-5)) continue;
            Cursor cursor;
            if (!state.files.TryGetValue(name, out cursor)) { cursor = new Cursor(); state.files[name] = cursor; }
            try {
                // The sharing flags let the game keep writing to, or delete, the file while it is
                // read.
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
                    // A file shorter than its cursor throws and is counted as a journal error. The
                    // cursor is left alone, so the same error repeats on every pass.
                    if (stream.Length < cursor.offset) throw new IOException("Journal truncated");
                    stream.Position = cursor.offset;
                    using (var buffer = new MemoryStream()) {
                    // A line ends at byte 10. Bytes after the last newline are dropped when the
                    // stream ends, and because the cursor only moves past complete lines, that
                    // partial line is read again next pass.
                    for (int value; (value = stream.ReadByte()) != -1; ) {
                        buffer.WriteByte((byte)value);
                        if (buffer.Length > 4194304) throw new IOException("Journal line too large");
                        if (value != 10) continue;
                        // The decoder throws on invalid UTF-8, which fails the rest of this file
                        // for this pass. A leading byte-order mark is trimmed.
                        var text = new UTF8Encoding(false, true).GetString(buffer.ToArray()).TrimStart('\uFEFF');
                        buffer.SetLength(0);
                        if (!string.IsNullOrWhiteSpace(text)) {
                            var entry = json.Deserialize<Dictionary<string, object>>(text);
                            if (service == "inara" && new[] { "Cargo", "ShipLocker" }.Contains(Str(entry, "event"))
                                    || service == "eddn" && EddnEvents.Supports(Str(entry, "event"))) {
                                // A companion file that cannot be read within 30 s of the event's
                                // timestamp stops this file without moving the cursor, so the line
                                // is retried next pass. Past that point the line is skipped and
                                // counted.
                                if (JournalCompanionFiles.Required(entry)) {
                                    try { entry = JournalCompanionFiles.Read(folder, entry); }
                                    catch {
                                        if (Clock() - Parse(Str(entry, "timestamp")) < TimeSpan.FromSeconds(30)) throw new IOException("Waiting for companion file");
                                        state.skipped++;
                                        cursor.offset = stream.Position;
                                        continue;
                                    }
                                } }
                            // Context is updated from every line, even those outside the time
                            // window, so it reflects the whole file before filtering.
                            ContextEvent(cursor.context, entry);
                            var context = cursor.context;
                            var eventName = Str(entry, "event");
                            var entryTime = Parse(Str(entry, "timestamp"));
                            var inaraEvents = service == "inara" && Live(context) && !context.crew &&
                                    string.Equals(context.commander, state.commander, StringComparison.OrdinalIgnoreCase)
                                ? InaraEvents.Map(entry, context) : null;
                            // A line is queued only for a live, non-crew session of the configured
                            // commander (case-insensitive), timestamped from since up to five
                            // minutes ahead of the clock.
                            if (Live(context) && !context.crew &&
                                    string.Equals(context.commander, state.commander, StringComparison.OrdinalIgnoreCase) &&
                                    entryTime >= since && entryTime <= Clock().AddMinutes(5)) {
                                if (service == "inara") {
                                    if (inaraEvents.Count > 0) {
                                        // Mapped "inara" operations for an event more than 30 days
                                        // old are counted as rejected instead of queued.
                                        if (entryTime < Clock().AddDays(-30)) state.rejected += inaraEvents.Count;
                                        else state.queue.Add(new Entry { file = name, journal = entry, context = CopyContext(context),
                                            events = inaraEvents });
                                    }
                                } else if (service == "eddn") {
                                    if (EddnEvents.Supports(eventName)) {
                                        var payload = EddnEvents.Map(entry, context, desired.station, desired.exploration, false);
                                        if (payload != null) {
                                            // Identical payloads hash to the same key, so a
                                            // payload already queued is never queued again. The
                                            // oldest of the 10000 stored keys is dropped first.
                                            string key;
                                            using (var hash = SHA256.Create())
                                                key = Convert.ToBase64String(hash.ComputeHash(Encoding.UTF8.GetBytes(json.Serialize(payload))));
                                            if (seen.Add(key)) {
                                                state.queue.Add(new Entry { file = name, journal = entry, context = CopyContext(context), eddn = payload });
                                                state.seen.Add(key);
                                                if (state.seen.Count > 10000) state.seen.RemoveAt(0);
                                                state.lastObservation = Str(entry, "timestamp");
                                            }
                                        }
                                        else state.skipped++;
                                    }
                                } else if (service == "canonn") {
                                    var payload = CanonnPayload(entry, context);
                                    if (payload != null && CanonnAllowed(entry)) {
                                        // The key combines timestamp, event, system address, body
                                        // and signal identifiers. Two lines differing in any of
                                        // these are both queued.
                                        var key = Str(entry, "timestamp") + "|" + eventName + "|" +
                                            Convert.ToString(context.systemAddress) + "|" + Str(entry, "BodyID") + "|" +
                                            Str(entry, "Body") + "|" + Str(entry, "EntryID") + "|" + Str(entry, "Variant")
                                            + "|" + Str(entry, "ScanType");
                                        state.seen = state.seen ?? new List<string>();
                                        if (seen.Add(key)) {
                                            var itemContext = CopyContext(context);
                                            if (Str(entry, "BodyName") != "") itemContext.body = Str(entry, "BodyName");
                                            itemContext.latitude = null;
                                            itemContext.longitude = null;
                                            // Latitude and longitude are taken from Status.json
                                            // only for the same body and within 10 s of the event.
                                            // Any failure reading it leaves them null.
                                            try {
                                                var statusFile = Path.Combine(folder, "Status.json");
                                                if (File.Exists(statusFile) && new FileInfo(statusFile).Length < 65536) {
                                                    var status = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(statusFile));
                                                    if (!string.IsNullOrEmpty(itemContext.body) && Str(status, "BodyName") == itemContext.body
                                                            && Math.Abs((Parse(Str(status, "timestamp")) - entryTime).TotalSeconds) <= 10) {
                                                        itemContext.latitude = Val(status, "Latitude");
                                                        itemContext.longitude = Val(status, "Longitude");
                                                    }
                                                }
                                            } catch {}
                                            state.queue.Add(new Entry { file = name, journal = entry, context = itemContext });
                                            state.seen.Add(key);
                                        }
                                    }
                                } else if (service == "edsm" ? !state.filter.Contains(eventName) : state.filter.Contains(eventName)) {
                                    state.queue.Add(new Entry { file = name, journal = entry, context = CopyContext(context) });
                                }
                            }
                            // The cursor moves after every handled line, so no line is handled
                            // twice. The 2000 check comes after that move, so the line that filled
                            // the queue is not read again.
                            cursor.offset = stream.Position;
                            if (state.queue.Count >= 2000) return;
                        }
                    } } }
            } catch (OperationCanceledException) { throw; }
            catch { state.journalErrors++; }
            if (historical) state.historyFiles++;
        }
        // History counts as scanned only when a pass reaches the end with no journal errors. An
        // early return because the queue is full leaves it unset, so the next pass continues the
        // history.
        if (historical && state.journalErrors == 0) state.historyScanned = true;
    }
    /// <summary>
    /// A definition matches when every one of its keys is in the event with an equal JSON
    /// serialization. For example, {"event":"CodexEntry"} matches every CodexEntry event.
    /// </summary>
    bool CanonnAllowed(Dictionary<string, object> e) {
        return state.canonnFilter.Any(d => d.All(p => e.ContainsKey(p.Key)
            && json.Serialize(e[p.Key]) == json.Serialize(p.Value)));
    }
    /// <summary>
    /// Returns null for events other than the three named ones, for stellar-body codex entries
    /// whose Name lacks "Green", and when the system, three finite numeric coordinates, or a
    /// matching SystemAddress are missing. Latitude and longitude come from the event before the
    /// context.
    /// </summary>
    internal static object CanonnPayload(Dictionary<string, object> e, Context c) {
        var eventName = Str(e, "event");
        if (eventName != "CodexEntry" && eventName != "ScanOrganic" && eventName != "SAASignalsFound") return null;
        if (eventName == "CodexEntry" && Str(e, "Category") == "$Codex_Category_StellarBodies;"
                && !Str(e, "Name").Contains("Green")) return null;
        var coordinates = Items(c.coordinates).ToArray();
        if (string.IsNullOrEmpty(c.system) || coordinates.Length != 3 || coordinates.Any(v =>
                v is double || v is int || v is decimal || v is long ? double.IsNaN(Num(v)) || double.IsInfinity(Num(v)) : true)) return null;
        if (e.ContainsKey("SystemAddress") && Convert.ToString(Val(e, "SystemAddress")) != Convert.ToString(c.systemAddress)) return null;
        var body = Str(e, "BodyName"); if (body == "") body = c.body;
        return new { payload = new Dictionary<string, object> {
            { "systemName", c.system }, { "systemAddress", c.systemAddress }, { "systemCoordinates", coordinates },
            { "bodyName", string.IsNullOrEmpty(body) ? null : body }, { "clientVersion", "Field Atlas S-1.0.0" }, { "isBeta", false },
            { "platform", "PC" }, { "odyssey", c.odyssey },
            { "latitude", Val(e, "Latitude") ?? c.latitude }, { "longitude", Val(e, "Longitude") ?? c.longitude } }, original = e, eventType = eventName, commander = c.commander };
    }
    /// <summary>
    /// Names the absolute value an operation sets, so Send keeps only the newest per name. For
    /// example, a setCommanderInventory with items Raw/Ship and Encoded/Ship gives
    /// "inventory/Encoded/Ship|Raw/Ship". Other operations give null and are never merged.
    /// </summary>
    internal static string AbsoluteOperationKey(Dictionary<string, object> e) {
        var eventName = Str(e, "eventName");
        if (new[] { "setCommanderInventoryMaterials", "setCommanderInventoryCargo", "setCommanderCredits", "setCommanderStorageModules" }.Contains(eventName))
            return eventName;
        if (eventName == "setCommanderInventoryMaterialsItem") return "material/" + Str(Obj(Val(e, "eventData")), "itemName").ToLowerInvariant();
        if (eventName == "setCommanderInventory" || eventName == "resetCommanderInventory") {
            return "inventory/" + string.Join("|", Items(Val(e, "eventData")).Select(Obj)
                .Select(x => Str(x, "itemType") + "/" + Str(x, "itemLocation")).Distinct().OrderBy(x => x));
        }
        return null;
    }
    /// <summary>
    /// Sends one request and settles the queue from the reply. Throwing after partial progress,
    /// with the queue already updated, makes Pump back off while counters and the remaining entries
    /// stay correct.
    /// </summary>
    void Send(ThirdPartySync.Preference pref) {
        var before = state.sent;
        state.providerCode = 0;
        if (service == "eddn") {
            var eddn = state.queue[0];
            var eddnResult = transport("https://eddn.edcd.io:4430/upload/", json.Serialize(eddn.eddn));
            state.httpStatus = eddnResult.status;
            // 400, 413 and 426 drop the entry as rejected. Any other non-200 keeps it and throws.
            // A Retry-After is clamped to 60–86400 s (5 becomes 60), and Retry will not shorten
            // it.
            if (eddnResult.status == 400 || eddnResult.status == 426 || eddnResult.status == 413) {
                state.rejected++; state.queue.RemoveAt(0); state.code = "rejected"; return;
            }
            if (eddnResult.status != 200) {
                if (eddnResult.retryAfter > 0) state.nextRetry = Clock().AddSeconds(Math.Min(86400, Math.Max(60,
                        eddnResult.retryAfter))).ToString("o");
                throw new Exception("EDDN retry");
            }
            state.queue.RemoveAt(0); state.sent++;
            state.lastSuccess = Clock().ToString("o"); state.code = state.queue.Count > 0 ? "waiting" : "watching"; return;
        }
        object payload; string url;
        if (service == "inara") {
            // Commander inventory is absolute. A reset then partial update must send one current operation.
            var latest = new HashSet<string>();
            // The scan runs from the newest entry back, with events reversed, so the first key
            // seen is the latest. A later full materials set also drops earlier single-material
            // updates. For example, [material/iron, full] keeps only the full set, while [full,
            // material/iron] keeps both.
            for (var entryNumber = state.queue.Count - 1; entryNumber >= 0; entryNumber--) {
            var entry = state.queue[entryNumber];
            entry.events = entry.events.AsEnumerable().Reverse().Where(e => {
                var key = AbsoluteOperationKey(e);
                return key == null || (!key.StartsWith("material/") || !latest.Contains("setCommanderInventoryMaterials"))
                    && latest.Add(key);
            }).Reverse().ToList();
            if (entry.events.Count == 0) state.queue.RemoveAt(entryNumber);
            }
            // Expired entries are dropped only from the head, counting their operations as
            // rejected, until a fresh one is found.
            while (state.queue.Count > 0 && Parse(Str(state.queue[0].journal, "timestamp")) < Clock().AddDays(-30)) {
                state.rejected += state.queue[0].events.Count; state.queue.RemoveAt(0); }
            if (state.queue.Count == 0) { state.code = "expired"; return; }
        }
        var first = state.queue[0];
        // "canonn" batches up to 40 entries across files. "inara" takes up to 20 and the rest up
        // to 100, all from the same file as the first entry.
        var batch = state.queue.TakeWhile(e => service == "canonn" || e.file == first.file).Take(service == "canonn" ? 40 : service == "inara" ? 20 : 100).ToList();
        if (service == "canonn") {
            // Entries are checked again against the current whitelist and payload rules. Entries
            // that now fail leave the queue as rejected. If none remain, no request is made.
            var allowed = batch.Where(e => CanonnAllowed(e.journal) && CanonnPayload(e.journal, e.context) != null).ToList();
            if (allowed.Count != batch.Count) {
                foreach (var rejected in batch.Except(allowed).ToList()) { state.queue.Remove(rejected); state.rejected++; }
                batch = allowed;
            }
            if (batch.Count == 0) return;
            payload = batch.Select(e => CanonnPayload(e.journal, e.context)).ToArray();
            url = "https://us-central1-canonn-api-236217.cloudfunctions.net/postEvent";
        } else if (service == "edsm") {
            var context = first.context;
            // Each message carries its own system, coordinates, station and ship from its stored
            // context. The top-level fields come from the first entry's context.
            payload = new Dictionary<string, object> { { "commanderName", pref.commanderName }, { "apiKey", pref.apiKey },
                { "fromSoftware", "Field Atlas" }, { "fromSoftwareVersion", "S-1.0.0" }, { "fromGameVersion", context.gameVersion }, { "fromGameBuild", context.gameBuild },
                { "message", batch.Select(e => new Dictionary<string, object>(e.journal) { ["_systemName"] = e.context.system, ["_systemCoordinates"] = e.context.coordinates, ["_stationName"] = e.context.station, ["_shipId"] = e.context.shipId }).ToArray() },
                { "_systemName", context.system }, { "_systemAddress", context.systemAddress }, { "_systemCoordinates", context.coordinates }, { "_shipId", context.shipId } };
            url = "https://www.edsm.net/api-journal-v1";
        } else if (service == "inara") {
            var identity = new Dictionary<string, object> { { "appName", "Field Atlas" }, { "appVersion", "S-1.0.0" },
                { "isBeingDeveloped", false }, { "APIkey", pref.apiKey }, { "commanderName", first.context.commander } };
            if (!string.IsNullOrEmpty(first.context.fid)) identity["commanderFrontierID"] = first.context.fid;
            payload = new { header = identity, events = batch.SelectMany(e => e.events).ToArray() };
            url = "https://inara.cz/inapi/v1/";
        } else {
            // The payload is a list with a header object first, followed by the raw journal
            // events.
            var list = new List<object> { new { appName = "Field Atlas", appVersion = "S-1.0.0", isBeta = first.context.gameVersion.ToLowerInvariant().Contains("beta") } };
            list.AddRange(batch.Select(e => e.journal));
            payload = list; url = "https://edastro.com/api/journal";
        }
        var result = transport(url, json.Serialize(payload));
        state.httpStatus = result.status;
        // A non-2xx status leaves the whole batch queued for retry.
        if (result.status < 200 || result.status >= 300) throw new Exception();
        if (service == "edastro" || service == "canonn") {
            if (service == "canonn") {
                var response = json.DeserializeObject(result.body) as object[];
                // The reply must be an array with at least one item holding "client" and none
                // holding "error". Otherwise the whole batch is retried.
                if (response == null || (!response.Any(r => Obj(r).ContainsKey("client")) || response.Any(r => Obj(r).ContainsKey("error")))) {
                    throw new Exception("Canonn response requires retry");
                }
            }
            // These two services need exactly 200. Any other 2xx, such as 202, also retries the
            // batch.
            if (result.status != 200) throw new Exception();
            state.queue.RemoveRange(0, batch.Count);
            state.sent += batch.Count;
        }
        else if (service == "edsm") {
            var response = json.Deserialize<Dictionary<string, object>>(result.body);
            var msg = (int)Num(Val(response, "msgnum"));
            state.providerCode = msg;
            // msgnum must be in 100–199.
            if (msg < 100 || msg >= 200) throw new Exception(); // Entire POST failures never dequeue.
            var events = Items(Val(response, "events")).Select(Obj).ToArray();
            if (events.Length != batch.Count) throw new Exception(); // Per-event status is required before dropping observations.
            var retained = new List<Entry>();
            // For example, event statuses 100, 304, 500 add one sent, drop the duplicate, and
            // retain the third. The third entry then heads the queue, and providerCode 500 maps to
            // "retry".
            for (var index = 0; index < batch.Count; index++) {
                var status = (int)Num(Val(events[index], "msgnum"));
                if (status >= 100 && status < 200) state.sent++;
                else if (status == 304) { } // Only exact duplicates may be discarded.
                else if (status >= 300 && status < 400) state.rejected++;
                else { if (retained.Count == 0) state.providerCode = status; retained.Add(batch[index]); }
            }
            if (state.sent > before) state.lastSuccess = Clock().ToString("o");
            state.queue.RemoveRange(0, batch.Count);
            state.queue.InsertRange(0, retained);
            if (retained.Count > 0) { Save(); throw new Exception(); } // Preserve complete upstream order.
        } else {
            var response = json.Deserialize<Dictionary<string, object>>(result.body);
            var header = Obj(Val(response, "header"));
            var status = (int)Num(Val(header, "eventStatus"));
            // A header status of 400 is recorded as HTTP 401, so the catch in Pump reports
            // "credentials".
            if (status != 200 && status != 202) { if (status == 400) state.httpStatus = 401; throw new Exception(); }
            var events = Items(Val(response, "events")).Select(Obj).ToArray();
            // The reply must hold one status per operation sent, in order, across every entry in
            // the batch.
            if (events.Length != batch.Sum(e => e.events.Count)) throw new Exception();
            var index = 0; var kept = new List<Entry>();
            foreach (var queued in batch) {
                var retry = new List<Dictionary<string, object>>();
                foreach (var operation in queued.events) {
                    // 200 and 202 count as sent, 204 and 400 as rejected, and any other status
                    // keeps the operation. An entry stays queued with only the operations that are
                    // still owed.
                    var current = (int)Num(Val(events[index++], "eventStatus"));
                    if (current == 200 || current == 202) state.sent++;
                    else if (current == 204 || current == 400) state.rejected++;
                    else retry.Add(operation);
                }
                if (retry.Count > 0) { queued.events = retry; kept.Add(queued); }
            }
            state.queue.RemoveRange(0, batch.Count); state.queue.InsertRange(0, kept);
            if (kept.Count > 0) { Save(); throw new Exception(); }
        }
        if (state.sent > before) state.lastSuccess = Clock().ToString("o");
        // The codes rank in this order: journal errors, then rejections, then pending entries,
        // then idle.
        state.code = state.journalErrors > 0 ? "journal" : state.rejected > 0 ? "rejected" : state.queue.Count > 0 ? "waiting" : "watching";
    }
    /// <summary>
    /// The worker thread gets up to two seconds to stop before the HTTP client is disposed. The
    /// token source is disposed only once the thread has stopped, as its loop still reads it.
    /// </summary>
    public void Dispose() { cancel.Cancel(); var stopped = thread == null || thread.Join(2000); client.Dispose(); if (stopped) cancel.Dispose(); }
}
