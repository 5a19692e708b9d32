/*
 * Looks up EDSM discovery and traffic data for the system a commander is about to jump to, and
 * registers global overlay shortcut keys. OverlayJumpInfo checks the model on each Update. It
 * starts a lookup when frame shift drive charging begins toward a new target. It publishes the
 * result as an OverlayArrival unless a newer request or a commander change has superseded it.
 * OverlayArrivalClient supplies that lookup and caches answers per address and name, for longer or
 * shorter times depending on how complete each answer was.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;

sealed class OverlayJumpInfo
{
    private bool charging;
    /// <summary>
    /// Generation counter. Every reset or new request bumps it, so an older in-flight fetch can
    /// tell it is stale when it finishes.
    /// </summary>
    private int revision;
    private string commander = "";
    /// <summary>
    /// Last requested target as "address:system", used to skip refetching the same target within
    /// one charge.
    /// </summary>
    private string key = "";
    /// <summary>
    /// Address where the current charge started. Once the current address differs while charging is
    /// still reported, the jump is treated as done.
    /// </summary>
    private string originAddress = "";
    internal OverlayArrival Data;
    internal string Star = "";
    internal bool Visible(OverlayModel model) { return Data != null && model.Online && commander == model.Ledger.commander; }
    internal async Task Update(OverlayModel model, bool enabled, Func<string, string, Task<OverlayArrival>> fetch) {
        // Disabling, going offline or switching commander clears the shown data and bumps the
        // revision, so a pending fetch for the old commander is dropped.
        if (!enabled || !model.Online || commander != model.Ledger.commander) { Data = null; key = ""; charging = false; revision++; commander = model.Ledger.commander; }
        if (!enabled || !model.Online || model.Current == null) return;
        bool wasCharging = charging; charging = model.FsdCharging;
        // Continues only on the rising edge of charging, or while still charging at the origin, so
        // that a changed target can be fetched again.
        if (!charging || (wasCharging && originAddress.Length > 0 && model.Current.address != originAddress)) return;
        var route = new OverlayRoute(model); var row = route.next >= 0 ? route.rows[route.next] : null;
        // The plotted route's next row wins; without one the model's own next-system fields are
        // used.
        string system = row == null ? model.NextSystem : OverlayJson.Str(row, "StarSystem", ""), address = row == null ? model.NextAddress : OverlayJson.Str(row, "SystemAddress", "");
        if (system.Length == 0 || address.Length == 0 || address == model.Current.address) return;
        string next = address + ":" + system; if (wasCharging && key == next) return;
        // A loading placeholder is shown at once, and expected captures this request's revision
        // for the check after the await.
        key = next; originAddress = model.Current.address; int expected = ++revision; Star = row == null ? model.NextStar : OverlayJson.Str(row, "StarClass", ""); Data = new OverlayArrival { system = system, address = address, status = "loading" };
        // Any fetch failure becomes a default arrival whose status reads as unavailable.
        OverlayArrival result; try { result = await fetch(system, address); } catch { result = new OverlayArrival { system = system, address = address }; }
        // Example: charging toward A gives expected 5, then retargeting to B gives 6, so A's late
        // reply sees 5 != 6 and is discarded.
        if (expected == revision && model.Online && commander == model.Ledger.commander && result.address == address && result.system == system) Data = result;
    }
}

internal class OverlayArrival
{
    internal string system;
    internal string address;
    internal string discoverer = "";
    internal string status = "unavailable";
    internal long day = -1;
    internal long week = -1;
    internal DateTime? discovered;
    internal DateTime checkedAt = DateTime.UtcNow;
    internal string DatesLine { get { return "First discovered (EDSM): " + (discovered == null ? "unavailable" : discovered.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)) + " · Last entered: unavailable"; } }
    /// <summary>
    /// Accepts only exact "yyyy-MM-dd HH:mm:ss" text read as UTC, from 2014 on and not in the
    /// future; anything else yields null.
    /// </summary>
    internal static DateTime? ParseDate(string text) { DateTime value; return DateTime.TryParseExact(text, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out value) && value.Year >= 2014 && value <= DateTime.UtcNow ? value : (DateTime?)null; }
    /// <summary>
    /// Every status other than known and unknown, including loading, reads as lookup unavailable.
    /// </summary>
    internal string DiscoveryLine { get { return "EDSM · " + system + " · " + (status == "unknown" ? "not recorded" : status != "known" ? "lookup unavailable" : discoverer.Length > 0 ? "first recorded by " + discoverer : "recorded · discoverer unavailable"); } }
    internal string TrafficLine { get { return status == "known" ? "Logged traffic · 24h: " + (day < 0 ? "unknown" : day.ToString("N0")) + " · 7d: " + (week < 0 ? "unknown" : week.ToString("N0")) : status == "unknown" ? "No EDSM record; in-game discovery status is unknown" : "Local route and survey continue"; } }
}

sealed class OverlayArrivalClient : IDisposable
{
    private readonly HttpClient http;
    private readonly Func<string, Task<string>> fetch;
    private readonly Dictionary<string, OverlayArrival> cache = new Dictionary<string, OverlayArrival>();
    internal OverlayArrivalClient(Func<string, Task<string>> request = null) {
        // An injected request delegate replaces HTTP entirely and leaves http null, which Dispose
        // allows for.
        if (request != null) { fetch = request; return; }
        // Redirects are refused, and responses are capped at 512 KiB and eight seconds.
        http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(8), MaxResponseContentBufferSize = 512 * 1024 };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("FieldAtlas/S-1.0.0"); fetch = url => http.GetStringAsync(url);
    }
    internal static OverlayArrival Parse(string text, string system, string address) {
        var result = new OverlayArrival { system = system, address = address }; object parsed = OverlayJson.New().DeserializeObject(text);
        // An empty object or empty array is taken as no record, so status becomes unknown.
        var root = parsed as Dictionary<string, object>; var rootRows = parsed as object[]; if ((root != null && root.Count == 0) || (rootRows != null && rootRows.Length == 0)) { result.status = "unknown"; return result; }
        // Any other shape, or an id64 mismatch or case-insensitive name mismatch, leaves the
        // default unavailable status.
        if (root == null || OverlayJson.Str(root, "id64", "") != address || !OverlayJson.Str(root, "name", "").Equals(system, StringComparison.OrdinalIgnoreCase)) return result;
        result.discovered = OverlayArrival.ParseDate(OverlayJson.Str(OverlayJson.Obj(OverlayJson.Get(root, "discovery")), "date", "")); result.status = "known"; result.discoverer = OverlayJson.Str(OverlayJson.Obj(OverlayJson.Get(root, "discovery")), "commander", "");
        // Negative or non-numeric counts leave day and week at -1, which display as unknown.
        var traffic = OverlayJson.Obj(OverlayJson.Get(root, "traffic")); long value; if (long.TryParse(OverlayJson.Str(traffic, "day", ""), out value) && value >= 0) result.day = value; if (long.TryParse(OverlayJson.Str(traffic, "week", ""), out value) && value >= 0) result.week = value;
        return result;
    }
    internal async Task<OverlayArrival> Get(string system, string address) {
        string key = address + ":" + system; OverlayArrival row;
        // How long an entry stays fresh depends on the answer: 30 s for unavailable, 60 s without
        // a discovery date, 600 s otherwise. For example, a row with no date that was checked 45 s
        // ago is returned, but at 61 s it is refetched.
        if (cache.TryGetValue(key, out row) && DateTime.UtcNow - row.checkedAt < TimeSpan.FromSeconds(row.status == "unavailable" ? 30 : row.discovered == null ? 60 : 600)) return row;
        try { row = Parse(await fetch("https://www.edsm.net/api-system-v1/traffic?systemName=" + Uri.EscapeDataString(system)), system, address); } catch { row = new OverlayArrival { system = system, address = address }; }
        // An unknown traffic answer is rechecked against the system endpoint. A non-empty object
        // is reserialized and parsed again, and an empty object or empty array keeps unknown. Any
        // other reply, or a failure, marks it unavailable.
        if (row.status == "unknown") { try { var serializer = OverlayJson.New(); string text = await fetch("https://www.edsm.net/api-v1/system?systemName=" + Uri.EscapeDataString(system) + "&showId=1"); object value = serializer.DeserializeObject(text); var details = OverlayJson.Obj(value); if (details.Count > 0) row = Parse(OverlayJson.New().Serialize(details), system, address); else if (!(value is Dictionary<string, object>) && (!(value is object[]) || ((object[])value).Length > 0)) row.status = "unavailable"; } catch { row.status = "unavailable"; } }
        // At 256 entries the entry with the oldest checkedAt is evicted before the new one is
        // stored.
        if (cache.Count >= 256) cache.Remove(cache.OrderBy(p => p.Value.checkedAt).First().Key); cache[key] = row; return row;
    }
    public void Dispose() { if (http != null) http.Dispose(); }
}

/// <summary>
/// True while the current system has a sample whose count is below three.
/// </summary>
static class OverlayExtensions { internal static bool sampleActive(this OverlayModel m) { return m.Current != null && m.Current.sample != null && m.Current.sample.count < 3; } }

sealed class OverlayHotkeys : NativeWindow, IDisposable
{
    [DllImport("user32.dll")] private static extern bool RegisterHotKey(IntPtr h, int id, uint modifiers, uint key);
    [DllImport("user32.dll")] private static extern bool UnregisterHotKey(IntPtr h, int id);
    private readonly Action<int> action; private readonly List<int> registered = new List<int>();
    /// <summary>
    /// Hotkey ids are the index plus one. Only registrations that succeed are recorded, so Dispose
    /// unregisters just those.
    /// Mono's X11 driver has no message-only windows (parent -3) and no system-wide hotkeys, so
    /// there no window is made and none registers.
    /// </summary>
    internal OverlayHotkeys(Action<int> callback) { action = callback; if (SoloDesktop.Mono) return; CreateHandle(new CreateParams { Caption = "Field Atlas overlay shortcuts", Parent = new IntPtr(-3) }); int[] keys = { 79, 80, 68, 78, 71 }; for (int i = 0; i < keys.Length; i++) if (RegisterHotKey(Handle, i + 1, 0x4003, (uint)keys[i])) registered.Add(i + 1); }
    /// <summary>
    /// The hotkey id, which is the index plus one, arrives in WParam and is passed to the callback.
    /// </summary>
    protected override void WndProc(ref Message m) { if (m.Msg == 0x0312) action(m.WParam.ToInt32()); base.WndProc(ref m); }
    public void Dispose() { foreach (int id in registered) UnregisterHotKey(Handle, id); DestroyHandle(); }
}
