/*
 * Runs a 250 ms timer that tails the game's journal files, Status.json and NavRoute.json into an
 * OverlayModel, follows the game window's client area, and shows, hides and places four overlay
 * panels over it. Expedition state, preferences and the last server summary are stored as JSON in
 * a folder named by a hash of server origin, API key and journal folder. When the URL and key pass
 * validation, a companion endpoint is polled every ten seconds for ranked targets; without a
 * usable summary, targets are built from local body data. Hotkeys, speech cues and arrival lookups
 * read the same model, and Dispose stops the timer before the final save.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Speech.Synthesis;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed class ExplorerOverlays : IDisposable
{
    /// <summary>
    /// Win32 calls used to find the foreground window, its owning process, and its client area in
    /// screen coordinates.
    /// </summary>
    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr h, out uint process);
    [DllImport("user32.dll")] private static extern bool GetClientRect(IntPtr h, out RECT r);
    [DllImport("user32.dll")] private static extern bool ClientToScreen(IntPtr h, ref Point p);
    [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr h);
    /// <summary>
    /// Field order matches the Win32 RECT layout that GetClientRect fills.
    /// </summary>
    private struct RECT { public int left, top, right, bottom; }
    internal readonly OverlayModel Model;
    internal OverlayPreferences Preferences;
    /// <summary>
    /// Keyed by panel kind; filled once in the constructor and walked by UpdatePanels, SetArrange,
    /// ResetLayout and Dispose.
    /// </summary>
    internal readonly Dictionary<string, OverlayPanel> Panels = new Dictionary<string, OverlayPanel>();
    /// <summary>
    /// Latest user-facing message; each failure overwrites it, and a successful poll resets it to
    /// empty.
    /// </summary>
    internal string Error = "";
    internal string Resume = "";
    /// <summary>
    /// JournalCatchingUp is true while ReadJournal replays a backlog, and it suppresses relevance,
    /// speech, time accounting and arrival checks until the newest file is consumed.
    /// </summary>
    internal bool Arrange, JournalCatchingUp;
    private string lastRadarDiagnostic = "";
    /// <summary>
    /// With lastRadarDiagnostic, this throttles the radar log line to changes or one repeat every
    /// 15 seconds.
    /// </summary>
    private DateTime radarDiagnosticAt = DateTime.MinValue;
    private readonly string folder, stateFile, prefsFile, summaryFile;
    private readonly OverlayHotkeys hotkeys;
    private readonly HttpClient client;
    private readonly Uri origin;
    private readonly SpeechSynthesizer speech;
    private readonly Timer timer = new Timer();
    private readonly OverlayArrivalClient arrivalClient = new OverlayArrivalClient();
    internal readonly OverlayJumpInfo JumpInfo = new OverlayJumpInfo();
    internal OverlayArrival Arrival;
    private string arrivalKey = "";
    internal DateTime ArrivalUntil = DateTime.MinValue;
    /// <summary>
    /// MinValue makes the first tick save at once, and poll at once when overlays are enabled;
    /// CycleGoal resets polled to force a fresh summary.
    /// </summary>
    private DateTime saved = DateTime.MinValue, polled = DateTime.MinValue;
    /// <summary>
    /// Wall-clock time of the previous tick, used to work out how many seconds to add to the
    /// expedition counters.
    /// </summary>
    private DateTime clock = DateTime.UtcNow;
    /// <summary>
    /// Write time of the NavRoute.json that was last parsed; setting MinValue forces a reread on
    /// the next tick.
    /// </summary>
    private DateTime routeWrite = DateTime.MinValue;
    /// <summary>
    /// polling stops a second request from starting while one is in flight; wasClear lets the
    /// clear-of-circles cue fire only on the change from not clear to clear.
    /// </summary>
    private bool disposed, polling, wasClear;
    /// <summary>
    /// Last notice sequence considered for speech; a notice is spoken at most once per sequence
    /// value.
    /// </summary>
    private int spokenNotice = -1;
    private string lastNext = "";
    /// <summary>
    /// Monotonic milliseconds for the journal timing checks, so they are unaffected by changes to
    /// the system clock.
    /// </summary>
    private readonly System.Diagnostics.Stopwatch journalClock = System.Diagnostics.Stopwatch.StartNew();
    /// <summary>
    /// observedJournal and its length and sample time describe the newest journal file as seen on
    /// the previous read; partialJournal and partialOffset record where an unfinished trailing line
    /// began, so that line can still count as live once it is completed.
    /// </summary>
    private string observedJournal = "", partialJournal = "";
    private long observedJournalLength = 0, observedJournalAt = 0, partialOffset = 0, partialObservedAt = 0;
    /// <summary>
    /// Game client area in screen coordinates; Rectangle.Empty until a window has been measured,
    /// and reset whenever a new game process is seen.
    /// </summary>
    private Rectangle gameBounds;
    private IntPtr gameWindow;
    private uint gamePid;
    /// <summary>
    /// UTC start time of the observed game process; ReadStatus rejects a Status.json written before
    /// it.
    /// </summary>
    internal DateTime GameStarted = DateTime.MinValue;
    /// <summary>
    /// Last arguments given to UpdatePanels, reused by SetArrange to redraw without waiting for a
    /// tick.
    /// </summary>
    private bool lastFocused, lastGameRunning;
    internal ExplorerOverlays(string config, UploaderSettings settings)
    {
        folder = settings.Folder; UploaderLog.SetCommander(JournalFiles.CommanderName(folder));
        string hash;
        // SHA-256 of origin, API key and full folder path, as hex cut to 24 characters, so each
        // combination gets its own state folder and switching keys or folders never mixes
        // expeditions.
        using (var sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(UploaderSettings.StateOrigin(settings.Url) + "|" + settings.ApiKey + "|" + Path.GetFullPath(folder)))).Replace("-", "").Substring(0, 24);
        var directory = Path.Combine(Path.GetDirectoryName(config), "overlays", hash); Directory.CreateDirectory(directory);
        stateFile = Path.Combine(directory, "expedition.json"); prefsFile = Path.Combine(directory, "preferences.json"); summaryFile = Path.Combine(directory, "summary.json");
        OverlayLedger ledger = null;
        // A ledger with a version other than 1 is treated as unreadable; the catch then points
        // stateFile at expedition-recovered.json so later saves leave the unreadable file
        // untouched, and loads that file if it exists.
        try { if (File.Exists(stateFile)) { ledger = OverlayJson.New().Deserialize<OverlayLedger>(File.ReadAllText(stateFile)); if (ledger.version != 1) throw new Exception(); } }
        catch { Error = "Saved expedition could not be read. Original file retained."; stateFile = Path.Combine(directory, "expedition-recovered.json"); try { if (File.Exists(stateFile)) { ledger = OverlayJson.New().Deserialize<OverlayLedger>(File.ReadAllText(stateFile)); if (ledger.version != 1) ledger = null; } } catch { ledger = null; } }
        // A null ledger is passed through when nothing could be loaded; sampling diagnostics from
        // the model go to the log.
        Model = new OverlayModel(ledger) { Diagnostic = delegate(string message) { UploaderLog.Write("overlay-sampling", message); } };
        try { Preferences = File.Exists(prefsFile) ? OverlayJson.New().Deserialize<OverlayPreferences>(File.ReadAllText(prefsFile)) : new OverlayPreferences(); }
        catch { Preferences = new OverlayPreferences(); Error = "Overlay settings could not be read; using defaults."; }
        // Deserializing the JSON literal null yields null rather than throwing, so defaults are
        // applied here as well.
        Preferences = Preferences ?? new OverlayPreferences();
        Preferences.alwaysVisible = Preferences.alwaysVisible ?? new Dictionary<string, bool>();
        // Clamps opacity to 0.25–1 and radar range to 100–20000; for example a saved zoom of 50
        // becomes 100.
        Preferences.opacity = Math.Max(.25, Math.Min(1, Preferences.opacity)); Preferences.zoom = Math.Max(100, Math.Min(20000, Preferences.zoom));
        // The cached summary lets recommendations show before the first poll; any read or parse
        // failure is ignored and the next poll replaces it.
        try { if (File.Exists(summaryFile)) Model.Summary = OverlayJson.Obj(OverlayJson.New().DeserializeObject(File.ReadAllText(summaryFile))); } catch { }
        // Builds a text such as "Resume X · Y 2/3" from the restored current system and its sample
        // in progress.
        if (Model.Current != null) Resume = "Resume " + Model.Current.system + (Model.Current.sample != null ? " · " + Model.Current.sample.name + " " + Model.Current.sample.count + "/3" : "");
        foreach (var kind in new[] { "route", "sample", "targets", "radar" }) Panels[kind] = new OverlayPanel(kind, this);
        if (Uri.TryCreate(settings.Url, UriKind.Absolute, out origin) && origin.AbsolutePath == "/" && origin.UserInfo.Length == 0 && (origin.Scheme == "https" || origin.Scheme == "http" && (origin.Host == "localhost" || origin.Host == "127.0.0.1")) && Regex.IsMatch(settings.ApiKey ?? "", @"\Afa_journal_[A-Za-z0-9_-]{43}\z"))
        { var handler = new HttpClientHandler { AllowAutoRedirect = false }; client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(8), MaxResponseContentBufferSize = 4194304 }; client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", settings.ApiKey); }
        // If the synthesizer cannot start, speech stays null, and Speak and StopSpeech check for
        // that before using it.
        try { speech = new SpeechSynthesizer { Rate = 0 }; speech.SetOutputToDefaultAudioDevice(); speech.SpeakCompleted += delegate(object sender, SpeakCompletedEventArgs e) { if (e.Error != null) UploaderLog.Exception("Speech playback failed", e.Error); }; UploaderLog.Write("voice", "Speech ready; voice=" + speech.Voice.Name + "; enabled=" + Preferences.voice); }
        catch (Exception ex) { Error = "Windows speech could not start. Check your Windows voice and audio output."; UploaderLog.Exception("Speech initialization failed", ex); }
        // Hotkey ids: 1 toggles all overlays, 2 saves a waypoint, 3 dismisses, 4 selects the next
        // target, 5 cycles the goal; presses are ignored unless the game has focus or panels are
        // being arranged.
        hotkeys = new OverlayHotkeys(delegate(int id) { if (!GameFocused() && !Arrange) return; if (id == 1) { Preferences.enabled = !Preferences.enabled; SavePreferences(); } if (id == 2) AddPin(); if (id == 3) Model.Dismiss(); if (id == 4) NextTarget(); if (id == 5) CycleGoal(); });
        // A Windows Forms timer ticks on the UI thread, so Tick and the panels share state without
        // locking.
        timer.Interval = 250; timer.Tick += delegate { Tick(); }; timer.Start();
    }
    /// <summary>
    /// Returns false and sets Error on failure so callers such as the settings dialog can report
    /// it.
    /// </summary>
    internal bool SavePreferences() { try { OverlayJson.Save(prefsFile, Preferences); return true; } catch { Error = "Could not save overlay settings."; return false; } }
    /// <summary>
    /// saved changes only on success, so after a failure Tick keeps retrying on every pass until a
    /// write works.
    /// </summary>
    internal void Save() { try { OverlayJson.Save(stateFile, Model.Ledger); saved = DateTime.UtcNow; } catch { Error = "Expedition could not be saved; check folder access."; } }
    /// <summary>
    /// Pin fails without a current surface position; the ledger is saved only after a waypoint is
    /// actually added.
    /// </summary>
    internal void AddPin() { if (!Model.Pin("Waypoint " + DateTime.Now.ToString("HH:mm:ss"), "note")) { Model.Alert("A current surface position is needed to save a waypoint."); return; } Model.Alert("Surface waypoint saved."); Save(); }
    /// <summary>
    /// An unknown goal gives IndexOf -1, so (-1 + 1) % 5 selects "balanced"; "quick" wraps back to
    /// "balanced".
    /// </summary>
    internal void CycleGoal() { var goals = new[] { "balanced", "credits", "discoveries", "region", "quick" }; Preferences.goal = goals[(Array.IndexOf(goals, Preferences.goal) + 1) % goals.Length]; polled = DateTime.MinValue; SavePreferences(); }
    /// <summary>
    /// With no matching selection FindIndex returns -1 and the first row is chosen; the last row
    /// wraps to the first.
    /// </summary>
    internal void NextTarget() { var current = Model.Current; if (current == null) return; var rows = Targets(); if (rows.Count == 0) return; var index = rows.FindIndex(x => OverlayJson.Str(x, "id", "") == current.selected); current.selected = OverlayJson.Str(rows[(index + 1) % rows.Count], "id", ""); Save(); }
    internal List<Dictionary<string, object>> Targets()
    {
        // Server rows are used only when the summary matches the current state and was computed
        // for the goal now selected.
        if (Model.SummaryMatches && OverlayJson.Str(Model.Summary, "goal", "") == Preferences.goal)
        {
            // Drops rows whose body is finished locally: mapped or not needing mapping, with
            // completed species at least the larger of local and server counts. For example, local
            // bio 3, server 2, completed 3 drops the row; completed 2 keeps it.
            var rows = OverlayJson.Rows(OverlayJson.Get(Model.Summary, "targets")).Where(r => !Model.Bodies.Any(b => b.id == (int)OverlayJson.Num(r, "id", 0) && (b.mapped || !OverlayJson.Bool(r, "mapping")) && Math.Max(b.bio, OverlayJson.Num(r, "bioSignals", 0)) <= Model.CompletedOn(b))).ToList();
            rows = RefreshCoverage(rows);
            // In scan order, rows with no known local body sort last through int.MaxValue.
            if (Preferences.order == "scan") rows = rows.OrderBy(r => { var b = Model.Bodies.FirstOrDefault(x => x.id == (int)OverlayJson.Num(r, "id", 0)); return b == null ? int.MaxValue : b.order; }).ToList();
            return rows;
        }
        // Local fallback: scanned bodies that still have species to complete, or that are unmapped
        // with a map value of at least 500000.
        var local = Model.Bodies.Where(b => b.scanned && (b.bio > Model.CompletedOn(b) || !b.mapped && b.mapValue >= 500000));
        // Credits ranks by mapping gain (mapValue minus scanValue), with mapped bodies counted as
        // 0; the default ranks nearest first, and a negative (unknown) distance sorts last.
        if (Preferences.order == "scan") local = local.OrderBy(b => b.order); else if (Preferences.goal == "credits") local = local.OrderByDescending(b => b.mapped ? 0 : b.mapValue - b.scanValue); else local = local.OrderBy(b => b.distance < 0 ? double.MaxValue : b.distance);
        // Local rows use the same keys as server rows, so panels and NextTarget handle both the
        // same way.
        return local.Select(b => new Dictionary<string, object> { { "id", b.id }, { "name", b.name }, { "bioSignals", b.bio }, { "mapped", b.mapped }, { "mapping", !b.mapped && b.mapValue >= 500000 }, { "distance", b.distance }, { "gravity", b.gravity }, { "reason", Preferences.order == "scan" ? "FSS discovery order" : "Local survey · history recommendations pending" } }).ToList();
    }
    /// <summary>
    /// A row is rewritten when the player holds one or two samples on that body in the current
    /// system, or when the body named in its bioAlternative is no longer listed; the deferral is
    /// then cleared and the reason replaced. Defaults of -1 and -2 keep rows without ids from
    /// matching.
    /// </summary>
    internal List<Dictionary<string, object>> RefreshCoverage(List<Dictionary<string, object>> rows) { return rows.Select(delegate(Dictionary<string, object> row) { var alternative = OverlayJson.Obj(OverlayJson.Get(row, "bioAlternative")); var current = Model.Current; var sample = current == null ? null : current.sample; var sampling = sample != null && sample.address == current.address && sample.body == OverlayJson.Str(row, "name", "") && sample.count > 0 && sample.count < 3; var alternativeGone = alternative.Count > 0 && !rows.Any(r => OverlayJson.Num(r, "id", -1) == OverlayJson.Num(alternative, "bodyId", -2)); if (!sampling && !alternativeGone) return row; var updated = new Dictionary<string, object>(row); updated["bioDeferred"] = false; updated.Remove("bioAlternative"); updated["coverageReason"] = ""; updated["reason"] = sampling ? "Sampling in progress" : "Coverage changed - awaiting refreshed priorities"; return updated; }).ToList(); }
    /// <summary>
    /// Prefers the row's gravity, falls back to the local body, and returns -1 when neither is
    /// known.
    /// </summary>
    internal double TargetGravity(Dictionary<string, object> row) { var gravity = OverlayJson.Num(row, "gravity", -1); if (gravity >= 0) return gravity; var body = Model.Bodies.FirstOrDefault(b => b.id == (int)OverlayJson.Num(row, "id", -1)); return body == null ? -1 : body.gravity; }
    internal Dictionary<string, object> Selected()
    {
        if (!Model.SummaryMatches) return new Dictionary<string, object>();
        var current = Model.Current; if (current == null) return new Dictionary<string, object>();
        var rows = OverlayJson.Rows(OverlayJson.Get(Model.Summary, "rows"));
        // On the surface, the row for the body under the player wins over any manual selection.
        if (Model.SurfaceContext && Model.Position != null) return rows.FirstOrDefault(r => OverlayJson.Str(r, "name", "") == Model.Position.body) ?? new Dictionary<string, object>();
        // A non-empty selected id replaces the model's target body.
        var id = Model.TargetBody; if (!String.IsNullOrEmpty(current.selected)) int.TryParse(current.selected, out id);
        // Default -2 keeps rows without an id from matching.
        return rows.FirstOrDefault(r => (int)OverlayJson.Num(r, "id", -2) == id) ?? new Dictionary<string, object>();
    }
    /// <summary>
    /// True only when the sample in progress is in the same system and on the same body as the
    /// current position.
    /// </summary>
    internal bool MatchingSample { get { return Model.Current != null && Model.Current.sample != null && Model.Position != null && Model.Current.sample.address == Model.Position.address && Model.Current.sample.body == Model.Position.body; } }
    internal bool Relevant(string panel)
    {
        var m = Model; var current = m.Current;
        // No panel shows during catch-up, without a commander, offline, or with stale status, even
        // when marked always visible.
        if (JournalCatchingUp || current == null || !m.Online || !m.StatusFresh) return false;
        bool always;
        // Always visible skips only the context checks below.
        if (Preferences.alwaysVisible.TryGetValue(panel, out always) && always) return true;
        // Route panel shows in the main ship when there is an arrival card, a next route entry, a
        // known next system, or an unexpired reminder notice.
        if (panel == "route") return m.MainShipContext && (ShowArrival || new OverlayRoute(m).next >= 0 || m.NextSystem.Length > 0 || Preferences.reminders && DateTime.UtcNow < m.NoticeUntil);
        if (panel == "targets") return m.MainShipContext && Targets().Count > 0;
        // Radar shows below 5000 m in the main ship and below 10000 m otherwise.
        if (panel == "radar") return m.SurfaceContext && m.Position.altitude <= (m.InMainShip ? 5000 : 10000);
        // Sample panel shows on foot when a matching sample is unfinished or its notice is live,
        // or when bookmarks, a selected row, or local bio or material data exist for this body.
        if (panel == "sample") return m.OnFoot && m.SurfaceContext && (MatchingSample && (current.sample.count < 3 || DateTime.UtcNow < m.NoticeUntil) || m.BioBookmarks().Count > 0 || Selected().Count > 0 || m.Bodies.Any(b => b.name == m.Position.body && (b.bio > 0 || b.materials.Count > 0)));
        return false;
    }
    internal void Configure(IWin32Window owner)
    {
        using (var settings = new OverlaySettings(this)) { settings.ShowDialog(owner); }
    }
    /// <summary>
    /// Leaving arrange mode also saves the ledger, then panels are redrawn with the last known
    /// focus state.
    /// </summary>
    internal void SetArrange(bool value) { Arrange = value; foreach (var p in Panels.Values) p.Edit(value); SavePreferences(); if (!value) Save(); UpdatePanels(lastFocused, lastGameRunning); }
    /// <summary>
    /// Clears all stored positions so every panel is placed again from the current bounds.
    /// </summary>
    internal void ResetLayout() { Preferences.positions.Clear(); SavePreferences(); foreach (var p in Panels.Values) p.Place(Bounds); }
    internal void StopSpeech() { if (speech != null) try { speech.SpeakAsyncCancelAll(); } catch { } }
    /// <summary>
    /// Uses the primary screen's working area until the game's client area has been measured.
    /// </summary>
    internal Rectangle Bounds { get { return gameBounds.Width > 0 ? gameBounds : Screen.PrimaryScreen.WorkingArea; } }
    /// <summary>
    /// Returns true only when the foreground window is the game; trackBackground only refreshes
    /// gameBounds from the last handle or by searching game processes, and the result stays false.
    /// </summary>
    private bool GameFocused(bool trackBackground = false)
    {
        var foreground = GetForegroundWindow();
        if (ObserveGameWindow(foreground)) return true;
        if (trackBackground && !ObserveGameWindow(gameWindow))
        {
            foreach (var name in new[] { "EliteDangerous64", "EliteDangerous" })
            {
                Process[] processes;
                try { processes = Process.GetProcessesByName(name); } catch { continue; }
                var found = false;
                // Every Process is disposed; after a match, the rest are only disposed.
                foreach (var process in processes) using (process) { try { if (!found && ObserveGameWindow(process.MainWindowHandle)) found = true; } catch { } }
                if (found) break;
            }
        }
        return false;
    }
    private bool ObserveGameWindow(IntPtr h)
    {
        if (h == IntPtr.Zero) return false;
        uint pid; GetWindowThreadProcessId(h, out pid);
        try
        {
            using (var process = Process.GetProcessById((int)pid))
            {
                if (!process.ProcessName.Equals("EliteDangerous64", StringComparison.OrdinalIgnoreCase) && !process.ProcessName.Equals("EliteDangerous", StringComparison.OrdinalIgnoreCase)) return false;
                var started = process.StartTime.ToUniversalTime();
                // A new pid or start time means a new game instance, so old bounds and status are
                // dropped rather than shown.
                if (gamePid != pid || GameStarted != started) { gamePid = pid; GameStarted = started; gameBounds = Rectangle.Empty; Model.ClearStatus(); }
            }
        }
        catch { return false; }
        // A minimized window keeps its last bounds and reports success only if those are known.
        if (IsIconic(h)) return gameBounds.Width > 0 && gameBounds.Height > 0;
        RECT r; Point p = new Point();
        // ClientToScreen of point (0,0) gives the client area's top-left corner on screen.
        if (!GetClientRect(h, out r) || !ClientToScreen(h, ref p)) return false;
        gameWindow = h;
        // For example, a client rect of 0,0,1920,1080 at screen point (0,0) gives 1920×1080
        // bounds; a zero-size rect keeps the previous bounds.
        if (r.right > r.left && r.bottom > r.top) gameBounds = new Rectangle(p.X, p.Y, r.right - r.left, r.bottom - r.top);
        return gameBounds.Width > 0 && gameBounds.Height > 0;
    }
    internal void ReadStatus()
    {
        var file = Path.Combine(folder, "Status.json");
        try
        {
            if (!File.Exists(file)) return;
            var modified = File.GetLastWriteTimeUtc(file);
            // Before the game start time is known the file must be at most 3 s old; afterwards it
            // must be written after the start. Otherwise status is cleared.
            if (GameStarted == DateTime.MinValue ? DateTime.UtcNow - modified > TimeSpan.FromSeconds(3) : modified < GameStarted) { Model.ClearStatus(); return; }
            // Shared read lets the game keep writing or replacing the file while it is read.
            using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                // An empty file (mid-write) or one over 64 KiB is skipped without clearing the
                // current status.
                if (stream.Length == 0 || stream.Length > 65536) return;
                // JSON without Flags is ignored and the previous status is kept.
                using (var reader = new StreamReader(stream)) { var status = OverlayJson.Obj(OverlayJson.New().DeserializeObject(reader.ReadToEnd())); if (OverlayJson.Get(status, "Flags") == null) return; Model.SetStatus(status); }
            }
        }
        catch (IOException) { }
        catch (ArgumentException) { }
        catch (InvalidOperationException) { }
    }
    internal void ReadRoute()
    {
        var file = Path.Combine(folder, "NavRoute.json");
        // A missing file clears the route; an unchanged write time skips parsing.
        if (!File.Exists(file)) { Model.Route.Clear(); return; }
        var modified = File.GetLastWriteTimeUtc(file);
        if (modified == routeWrite) return;
        try
        {
            using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                if (stream.Length > 4194304) return;
                // Keeps at most 10000 entries; routeWrite is set only after a successful parse, so
                // a failed read is retried on the next tick.
                using (var reader = new StreamReader(stream)) { var root = OverlayJson.Obj(OverlayJson.New().DeserializeObject(reader.ReadToEnd())); Model.SetRoute(OverlayJson.Rows(OverlayJson.Get(root, "Route")).Take(10000).ToList()); routeWrite = modified; }
            }
        }
        catch (IOException) { }
        catch (ArgumentException) { }
    }
    private void RestoreVehicleName(string file, long offset)
    {
        // Runs only while the vehicle type is unknown and the cursor is past the start of the
        // file.
        if (Model.Current == null || !String.IsNullOrEmpty(Model.Current.vehicleType) || offset <= 0) return;
        using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        {
            // Reads at most 256 KiB ending at the cursor.
            var end = Math.Min(offset, stream.Length); var start = Math.Max(0L, end - 262144L); stream.Position = start;
            // Loops because Read may return fewer bytes than asked.
            var buffer = new byte[end - start]; var read = 0; int n; while (read < buffer.Length && (n = stream.Read(buffer, read, buffer.Length - read)) > 0) read += n;
            // When the window starts mid-file the first, partial line is skipped; text after the
            // last newline is left out.
            var text = Encoding.UTF8.GetString(buffer, 0, read); var first = start > 0 ? text.IndexOf('\n') + 1 : 0; var last = text.LastIndexOf('\n');
            if (last < first) return;
            // A line that fails to parse is skipped and the scan goes on.
            foreach (var line in text.Substring(first, last - first).Split('\n')) try
            {
                var row = OverlayJson.Obj(OverlayJson.New().DeserializeObject(line.TrimStart('\uFEFF'))); var kind = OverlayJson.Str(row, "event", "");
                // Processing stops at the first Commander or LoadGame event naming someone other
                // than the current commander.
                if (kind == "Commander" || kind == "LoadGame") { var name = OverlayJson.Str(row, "Name", OverlayJson.Str(row, "Commander", "")); if (name.Length > 0 && !name.Equals(Model.Current.name, StringComparison.OrdinalIgnoreCase)) return; }
                Model.RestoreVehicleName(row);
            }
            catch (ArgumentException) { }
        }
    }
    internal void ReadJournal()
    {
        if (!Directory.Exists(folder)) return;
        var files = JournalFiles.LatestSession(folder); if (files.Length == 0) return;
        var current = files.Last(); var length = new FileInfo(current).Length; var sampled = journalClock.ElapsedMilliseconds;
        // A read counts as contiguous only for the same file, not shrunk, sampled within 3 s of
        // the previous read; only contiguous reads can mark events live.
        var previousLength = observedJournalLength; var contiguous = observedJournal == current && length >= previousLength && sampled - observedJournalAt < 3000;
        observedJournal = current; observedJournalLength = length; observedJournalAt = sampled;
        var state = Model.Ledger;
        var file = files.FirstOrDefault(f => Path.GetFileName(f) == state.filename);
        // If the cursor's file is not in the latest session, reading restarts at that session's
        // first file; when a previous cursor existed, online state, next-system data and the route
        // write time are reset.
        if (file == null) { file = files.First(); UploaderLog.Write("overlay-journal", "Selecting current session " + Path.GetFileName(file) + "; previous cursor=" + state.filename + "; sessionParts=" + files.Length + "; archived sessions skipped."); if (state.filename.Length > 0) { Model.Online = false; Model.ClearStatus(); Model.NextSystem = ""; Model.NextAddress = ""; Model.NextStar = ""; routeWrite = DateTime.MinValue; } state.filename = Path.GetFileName(file); state.offset = 0; }
        // Set before reading and cleared only once the newest file is consumed.
        JournalCatchingUp = true;
        // Vehicle name recovery runs only on non-contiguous reads, such as startup or after a gap.
        if (!contiguous) RestoreVehicleName(file, state.offset);
        // At most four 512 KiB batches per tick, so a long backlog is replayed across several
        // ticks.
        for (var batch = 0; batch < 4; batch++)
        {
            var buffer = new byte[524288]; int read;
            // For the newest file the read stops at the length sampled above, leaving bytes
            // appended during this tick for the next one; a file shorter than the cursor throws
            // and the offset is kept.
            using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) { if (stream.Length < state.offset) throw new IOException("Current journal was shortened; expedition retained."); stream.Position = state.offset; read = stream.Read(buffer, 0, file == current ? (int)Math.Min(buffer.Length, Math.Max(0L, length - state.offset)) : buffer.Length); }
            // Trims back to the last newline (byte 10); for example, 1000 bytes with the last
            // newline at index 949 leave 950 usable, and the rest is reread later.
            var usable = read; while (usable > 0 && buffer[usable - 1] != 10) usable--;
            if (usable > 0)
            {
                // Strict UTF-8 throws on invalid bytes, and every line is parsed before any is
                // applied, so a bad batch applies nothing and leaves the offset unchanged.
                var text = new UTF8Encoding(false, true).GetString(buffer, 0, usable); var rows = text.Split('\n').Where(x => x.Trim().Length > 0).Select(x => OverlayJson.Obj(OverlayJson.New().DeserializeObject(x.TrimStart('\uFEFF')))).ToList();
                // A row without an event name is taken as an incomplete write, so the whole batch
                // waits.
                if (rows.Any(r => OverlayJson.Str(r, "event", "").Length == 0)) throw new IOException("Invalid journal event; waiting for a complete write.");
                var changed = false; var row = 0; var start = 0;
                // Second pass over the bytes to find each line's file offset; rows stays in step
                // because both passes skip blank lines.
                for (var i = 0; i < usable; i++) if (buffer[i] == 10)
                {
                    var line = Encoding.UTF8.GetString(buffer, start, i - start);
                    // Live when the line starts at or beyond the length seen last time, or is the
                    // previously partial line at the same offset within 3 s. A change in pending
                    // pins marks the batch for saving.
                    if (line.Trim().Length > 0) { var values = rows[row++]; var markersBefore = Model.Current == null ? 0 : Model.Current.pins.Count(p => p.pending); var live = contiguous && file == current && (state.offset + start >= previousLength || file == partialJournal && state.offset + start == partialOffset && sampled - partialObservedAt < 3000); var eventName = OverlayJson.Str(values, "event", ""); Model.Apply(values, live); changed |= (Model.Current == null ? 0 : Model.Current.pins.Count(p => p.pending)) != markersBefore; if (eventName == "CodexEntry") UploaderLog.Write("overlay-composition", "CodexEntry live=" + live + " token=" + OverlayJson.Str(values, "Name", "") + " journalCoordinates=" + (OverlayJson.Get(values, "Latitude") != null && OverlayJson.Get(values, "Longitude") != null) + " markersBefore=" + markersBefore + " markersAfter=" + (Model.Current == null ? 0 : Model.Current.pins.Count(p => p.pending))); }
                    start = i + 1;
                }
                // The cursor moves only by whole lines.
                state.offset += usable; if (changed) Save();
            }
            // Catch-up ends on a short read or once the sampled length is reached.
            if (file == current) { if (read < buffer.Length || state.offset >= length) JournalCatchingUp = false; }
            if (read > usable && contiguous && file == current && state.offset >= previousLength) {
                // Records where the unfinished trailing line starts, keeping the first time it was
                // seen.
                if (partialJournal != file || partialOffset != state.offset) { partialJournal = file; partialOffset = state.offset; partialObservedAt = sampled; }
            }
            // A full buffer with no newline cannot make progress.
            if (usable == 0 && read == buffer.Length) throw new IOException("Journal line too long.");
            // A file with nothing left moves the cursor to the next session part; the loop stops
            // at the last part.
            if (usable == 0) { var index = Array.IndexOf(files, file) + 1; if (index >= files.Length) break; file = files[index]; state.filename = Path.GetFileName(file); state.offset = 0; }
        }
    }
    private async void Poll()
    {
        if (client == null || polling || disposed) return;
        // polled is set before the request, so failures also wait ten seconds before the next
        // attempt.
        polling = true; polled = DateTime.UtcNow;
        var goal = Preferences.goal;
        try
        {
            // The awaits resume on the UI thread, so the model is only changed where it is read.
            using (var response = await client.GetAsync(new Uri(origin, "/api/companion/summary?goal=" + Uri.EscapeDataString(goal))))
            {
                // 401 gets its own message; other failures keep local overlays running.
                if (!response.IsSuccessStatusCode) { Error = response.StatusCode == System.Net.HttpStatusCode.Unauthorized ? "Companion key rejected; check connection settings." : "Recommendations unavailable; local overlays continue."; return; }
                var text = await response.Content.ReadAsStringAsync();
                var summary = OverlayJson.Obj(OverlayJson.New().DeserializeObject(text));
                // Only version 1 summaries are accepted, and nothing is stored after Dispose.
                if (disposed || (int)OverlayJson.Num(summary, "version", 0) != 1) return;
                // The summary is cached on disk for the next start; Targets compares its goal with
                // the current preference.
                Model.Summary = summary; Model.SummaryReceived = DateTime.UtcNow; OverlayJson.Save(summaryFile, summary); Error = "";
            }
        }
        catch { if (!disposed) Error = "Offline · local radar, route and sampling continue."; }
        finally { polling = false; }
    }
    /// <summary>
    /// Shown for 45 s after a lookup starts, only for the matching system and address, and not
    /// while jump info for a different system is visible.
    /// </summary>
    internal bool ShowArrival { get { return Preferences.arrivalInfo && (!JumpInfo.Visible(Model) || JumpInfo.Data.address == Model.Current.address) && (Arrival != null && Model.Current != null && Arrival.address == Model.Current.address && Arrival.system == Model.Current.system && DateTime.UtcNow < ArrivalUntil); } }
    internal async Task CheckArrival()
    {
        var current = Model.Current;
        // Lookups need arrival info enabled, an online commander and a known system name and
        // address.
        if (disposed || !Preferences.arrivalInfo || current == null || !Model.Online || current.system.Length == 0 || current.address.Length == 0) return;
        var key = Model.Ledger.commander + ":" + current.address;
        if (arrivalKey == key) return;
        // The key is set before awaiting, so later ticks for the same commander and address do not
        // repeat the lookup.
        arrivalKey = key; Arrival = null; ArrivalUntil = DateTime.UtcNow.AddSeconds(45);
        // ConfigureAwait(false) may resume off the UI thread; the result is kept only if the key
        // is unchanged and the model is still online.
        var result = await arrivalClient.Get(current.system, current.address).ConfigureAwait(false);
        if (!disposed && arrivalKey == key && Model.Online) Arrival = result;
    }
    internal bool Speak(string text, bool preview = false)
    {
        // A preview plays even when voice cues are off.
        if (!preview && !Preferences.voice || speech == null) return false;
        // Pending speech is cancelled so the newest cue wins, and output is rebound to the current
        // default device before each cue.
        try { speech.SpeakAsyncCancelAll(); speech.SetOutputToDefaultAudioDevice(); speech.SpeakAsync(text); UploaderLog.Write("voice", preview ? "Test voice requested" : "Cue requested"); return true; }
        catch (Exception ex) { Error = "Speech could not play. Check the default Windows audio output."; UploaderLog.Exception("Speech playback failed", ex); return false; }
    }
    /// <summary>
    /// For example, system X with a non-scoopable star gives "Next destination: X. Next star is not
    /// scoopable."; a blank system gives an empty string.
    /// </summary>
    internal static string RouteCue(string system, string star) { return String.IsNullOrWhiteSpace(system) ? "" : "Next destination: " + system + "." + (!String.IsNullOrEmpty(star) && !OverlayRoute.Scoopable(star) ? " Next star is not scoopable." : ""); }
    private void Tick()
    {
        if (disposed) return;
        // With no game running, status is cleared and every panel hidden except while arranging.
        if (!GameActivity.Running()) { Model.ClearStatus(); UpdatePanels(false, false); return; }
        var focused = GameFocused(Preferences.keepVisibleWhenUnfocused);
        var now = DateTime.UtcNow;
        // Elapsed time is capped at 1 s so a stalled UI thread or sleep does not inflate the
        // counters.
        var elapsed = Math.Min(1, (now - clock).TotalSeconds); clock = now;
        try { ReadStatus(); } catch { Error = "Status temporarily unavailable; waiting for a complete update."; }
        // A commander change forces a route reread and updates the log's commander; status is read
        // again after the journal is caught up.
        try { var commander = Model.Ledger.commander; ReadJournal(); if (commander != Model.Ledger.commander) { routeWrite = DateTime.MinValue; UploaderLog.SetCommander(Model.Ledger.commander); } if (!JournalCatchingUp) ReadStatus(); }
        catch { Error = "Journal temporarily unavailable; local overlays continue."; }
        try { ReadRoute(); } catch { Error = "Route temporarily unavailable; local overlays continue."; }
        // A position not refreshed within 3 s is dropped.
        if (Model.Position != null && now - Model.Position.received > TimeSpan.FromSeconds(3)) Model.Position = null;
        if (!JournalCatchingUp && Model.Online && focused && Model.Current != null)
        {
            // Time is counted only while focused and caught up: surface time, focus values 9 or 10
            // as scan time, and everything else as travel.
            if (Model.Surface) Model.Current.surfaceSeconds += elapsed;
            else if (Model.Focus == 9 || Model.Focus == 10) Model.Current.scanSeconds += elapsed;
            else Model.Current.travelSeconds += elapsed;
        }
        if (now - saved > TimeSpan.FromSeconds(5)) Save();
        if (now - polled > TimeSpan.FromSeconds(10) && Preferences.enabled) Poll();
        if (!JournalCatchingUp && focused && Model.Online && Preferences.enabled)
        {
            var escape = Model.Guidance();
            var clear = escape != null && escape.clear;
            // Speaks once on the change into the clear state.
            if (clear && !wasClear && Model.SurfaceContext && Preferences.samplingVoice) Speak("Clear of both sample exclusion circles.");
            wasClear = clear;
            if (Model.NoticeSequence != spokenNotice)
            {
                spokenNotice = Model.NoticeSequence;
                // A notice is spoken only if its text matches a cue type the player enabled.
                if (Preferences.reminders && Preferences.departureVoice && (Model.Notice.Contains("remain") || Model.Notice.Contains("unfinished")) || Preferences.samplingVoice && Model.Notice.Contains("samples collected")) Speak(Model.Notice);
            }
            // The route cue is spoken once per new next system, and only in the main ship.
            if (Model.NextSystem.Length > 0 && Model.NextSystem != lastNext && Model.MainShipContext) { lastNext = Model.NextSystem; if (Preferences.routeVoice) Speak(RouteCue(Model.NextSystem, Model.NextStar)); }
        }
        // Jump info is updated whenever status is fresh, even when its display is disabled.
        if (!JournalCatchingUp && Model.StatusFresh) JumpInfo.Update(Model, Preferences.enabled && Preferences.arrivalInfo, arrivalClient.Get);
        if (!JournalCatchingUp && focused && Model.Online && Preferences.enabled && Model.StatusFresh && (!JumpInfo.Visible(Model) || JumpInfo.Data.address == Model.Current.address)) CheckArrival();
        UpdatePanels(focused, true);
    }
    internal void UpdatePanels(bool focused, bool gameRunning = false)
    {
        lastFocused = focused; lastGameRunning = gameRunning;
        bool radar, radarAlways; Preferences.panels.TryGetValue("radar", out radar); Preferences.alwaysVisible.TryGetValue("radar", out radarAlways);
        // Snapshot of every input to radar visibility, logged when it changes or every 15 s.
        var radarState = "voice=" + Preferences.voice + " speechReady=" + (speech != null) + " " + Model.SamplingDiagnostic() + " enabled=" + Preferences.enabled + " radarEnabled=" + radar + " focused=" + focused + " gameRunning=" + gameRunning + " keepVisibleWhenUnfocused=" + Preferences.keepVisibleWhenUnfocused + " hasCommander=" + (Model.Current != null) + " online=" + Model.Online + " alwaysVisible=" + radarAlways + " journal=" + Path.GetFileName(Model.Ledger.filename) + " catchingUp=" + JournalCatchingUp + " journalOffset=" + Model.Ledger.offset + " relevant=" + Relevant("radar") + " range=" + Preferences.zoom.ToString(System.Globalization.CultureInfo.InvariantCulture) + " view=" + Model.RadarSampleNotice(Preferences.zoom);
        if (radarState != lastRadarDiagnostic || DateTime.UtcNow - radarDiagnosticAt > TimeSpan.FromSeconds(15)) { UploaderLog.Write("overlay-radar", radarState); lastRadarDiagnostic = radarState; radarDiagnosticAt = DateTime.UtcNow; }
        foreach (var item in Panels)
        {
            try
            {
            var panel = item.Value;
            bool enabled; Preferences.panels.TryGetValue(item.Key, out enabled);
            // Arrange forces every panel visible; otherwise overlays, the panel's own switch,
            // focus (or keep-visible while running), online state and relevance must all hold.
            var visible = Arrange || Preferences.enabled && enabled && (focused || Preferences.keepVisibleWhenUnfocused && gameRunning != false) && Model.Online && Relevant(item.Key);
            if (visible)
            {
                // Panels are not repositioned while arranging, so dragging is not overridden.
                if (!Arrange) panel.Place(Bounds);
                var opacity = Math.Max(.25, Math.Min(1, Preferences.opacity));
                // Opacity is set only when it differs by more than 0.001.
                if (Math.Abs(panel.Opacity - opacity) > .001) panel.Opacity = opacity;
                if (!panel.Visible) panel.Show(); panel.Invalidate();
            }
            else if (panel.Visible) panel.Hide();
            }
            catch (Exception ex) { Error = item.Key + " overlay temporarily unavailable; other overlays continue."; UploaderLog.Exception(item.Key + " overlay", ex); }
        }
    }
    internal void Remember(OverlayPanel panel)
    {
        var r = Bounds; if (r.Width <= 0 || r.Height <= 0) return;
        // Stores position and size as fractions of the bounds; for example, Left 1440 in 1920-wide
        // bounds at 0 gives x 0.75, so the layout follows resolution changes.
        Preferences.positions[panel.Kind] = new OverlayPlacement { x = (double)(panel.Left - r.Left) / r.Width, y = (double)(panel.Top - r.Top) / r.Height, w = (double)panel.Width / r.Width, h = (double)panel.Height / r.Height };
        SavePreferences();
    }
    public void Dispose()
    {
        // Idempotent; the timer stops first so no tick runs during teardown, and the ledger gets a
        // final save.
        if (disposed) return; disposed = true; timer.Stop(); timer.Dispose(); Save(); hotkeys.Dispose();
        foreach (var panel in Panels.Values) panel.Dispose();
        if (client != null) client.Dispose();
        arrivalClient.Dispose();
        if (speech != null) { StopSpeech(); try { speech.Dispose(); } catch { } }
    }
}
