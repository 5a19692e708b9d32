/*
 * Shows a borderless status window and tray icon for one background upload worker, and keeps that
 * worker running while the window is hidden. Launch allows one hub per settings path: a later
 * launch only signals the running hub to show itself. The constructor builds the tray icon, menus
 * and controls, and reads the Windows startup entry and the saved view choice; Shown then starts
 * the worker. The worker reports through FieldAtlasUploader.Status, which is marshalled to
 * UpdateStatus. UpdateStatus updates the state, detail, activity list and tray icon, and OnPaint
 * draws them. A 250 ms lifecycle timer handles show requests, external setting changes, closing
 * once the worker has stopped, and re-reading the auto-update preference. Each worker run has its
 * own runGeneration value, so callbacks that arrive late from an earlier run are ignored.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

internal class UploaderHub : Form {
    /// <summary>
    /// Per-user Run key; the startup entry is the value named StartupName under it, and its data is
    /// the full command line built by StartupCommand.
    /// </summary>
    const string StartupKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string StartupName = "FieldAtlasSolo";
    /// <summary>
    /// args is the reduced argument list handed to the worker on every start; config is the
    /// absolute settings path used for every settings load and save.
    /// </summary>
    readonly string[] args; readonly string config;
    /// <summary>
    /// timer only repaints the animated hub area about 30 times a second; the separate lifecycle
    /// timer does the housekeeping.
    /// </summary>
    readonly NotifyIcon tray; readonly ContextMenuStrip menu; readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
    readonly System.Windows.Forms.Timer lifecycle = new System.Windows.Forms.Timer();
    /// <summary>
    /// Monotonic time base in seconds; stateStarted and all animation phases are measured against
    /// it, so changes to the wall clock do not disturb them.
    /// </summary>
    readonly Stopwatch clock = Stopwatch.StartNew();
    /// <summary>
    /// activity and activityModes are parallel lists, newest entry first. Entry i in one belongs to
    /// entry i in the other, and AddActivity keeps both at 50 entries or fewer.
    /// </summary>
    readonly List<string> activity = new List<string>();
    readonly List<string> activityModes = new List<string>();
    /// <summary>
    /// Tray icons keyed by state name, by state name plus "-dim", and by "brand". They are built
    /// once in the constructor and disposed in Dispose.
    /// </summary>
    readonly Dictionary<string, Icon> icons = new Dictionary<string, Icon>();
    /// <summary>
    /// Named auto-reset event that a second launch sets to ask this hub to show itself; showName is
    /// the same name, used for the SoloDesktop signal path.
    /// </summary>
    readonly EventWaitHandle showEvent; string showName;
    /// <summary>
    /// Its handler writes the registry only when startupLoading is false, so a programmatic change
    /// or a revert does not write again.
    /// </summary>
    readonly CheckBox startup = new StartupToggle();
    readonly LinkLabel accountLink = new LinkLabel();
    readonly ToolTip tips = new ToolTip();
    readonly StartupToggle autoUpdate = new StartupToggle { Caption = "Auto-update client", Hint = "Checking…" };
    readonly ContextMenuStrip simpleMenu = new ContextMenuStrip();
    /// <summary>
    /// Controls hidden in simple view: the bottom-bar controls collected by position in the
    /// constructor, plus the client version link.
    /// </summary>
    readonly List<Control> advancedControls = new List<Control>();
    readonly StartupToggle viewToggle = new StartupToggle { SingleLine = true };
    /// <summary>
    /// Set while ApplyView moves viewToggle itself, so its CheckedChanged handler does not call
    /// SetView and save the preference again.
    /// </summary>
    bool viewLoading;
    Button burgerButton, minimizeButton, closeButton;
    LinkLabel clientVersionLink;
    ToolStripMenuItem simpleStartup, simpleAutoUpdate, simpleServerVersion;
    /// <summary>
    /// autoUpdateLoading stops the save handler from reacting to PaintAutoUpdate. autoUpdateBusy
    /// means a server request is in flight. autoUpdateKnown means the server value was read in this
    /// worker run, and autoUpdateConfirmed is the last value the server reported.
    /// </summary>
    bool simpleView, autoUpdateLoading, autoUpdateBusy, autoUpdateKnown, autoUpdateConfirmed;
    /// <summary>
    /// Earliest UTC time at which the lifecycle timer may read the auto-update preference again;
    /// DateTime.MinValue forces a read on the next tick.
    /// </summary>
    DateTime nextAutoUpdateRead = DateTime.MinValue;
    ExplorerOverlays overlays;
    readonly LinkLabel activityLink = new LinkLabel();
    /// <summary>
    /// worker is the running FieldAtlasUploader.Execute task. quitting, restarting and editing
    /// block overlapping worker restarts, settings dialogs and server requests. initialTray means
    /// the hub was launched with --tray.
    /// </summary>
    Task<int> worker; bool quitting, startupLoading, initialTray, restarting, closeTipShown, attentionNotified, editing;
    /// <summary>
    /// state is one of the mode strings the worker reports, and it drives colours, labels, icons
    /// and animations. detail holds the latest message text.
    /// </summary>
    string state = "connecting", detail = "Establishing uplink to Field Atlas", currentFile = "", folder = "", settingsProblem = "";
    string connectedPage = "";
    string serverVersion = "Not connected";
    string connectedUser = "", accountNotice = "Not verified yet";
    /// <summary>
    /// Incremented by every StartWorker. Status callbacks and auto-update requests capture it and
    /// drop their results if a newer run has started meanwhile.
    /// </summary>
    int runGeneration;
    /// <summary>
    /// stateStarted is the clock time of the last state change. connectedFromFirst and
    /// finishConnection carry a fade that was still running in connecting into the online
    /// animation.
    /// </summary>
    double stateStarted;
    float connectedFromFirst;
    bool finishConnection;
    DateTime? lastUpload;
    readonly DateTime started = DateTime.Now;
    /// <summary>
    /// scale is the screen DPI divided by 96. Layout is written in 96-DPI units and converted with
    /// S, and OnPaint applies the same factor as a transform.
    /// </summary>
    int uploaded, skipped; float scale;
    static readonly Color Amber = ColorTranslator.FromHtml("#FF8A1F");
    static readonly Color Cyan = ColorTranslator.FromHtml("#4CC9D9");
    static readonly Color Muted = ColorTranslator.FromHtml("#7D8BA1");
    static readonly Color TextColor = ColorTranslator.FromHtml("#E4E9F0");
    static readonly Color Secondary = ColorTranslator.FromHtml("#AEB9C9");
    static readonly Color Line = ColorTranslator.FromHtml("#1C283B");

    /// <summary>
    /// ReleaseCapture and SendMessage let the borderless window be dragged by its top strip;
    /// DestroyIcon frees the handle that Bitmap.GetHicon creates.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")] static extern bool ReleaseCapture();
    [System.Runtime.InteropServices.DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr h, int m, IntPtr w, IntPtr l);
    [System.Runtime.InteropServices.DllImport("user32.dll")] static extern bool DestroyIcon(IntPtr h);

    /// <summary>
    /// Resolves --settings, or the default path, to an absolute path. Different relative spellings
    /// of one file then give the same instance id and the same startup command.
    /// </summary>
    internal static string ConfigPath(string[] args) { return Path.GetFullPath(UploaderSettings.Option(args, "--settings", UploaderSettings.DefaultPath)); }
    /// <summary>
    /// Both paths are quoted so that spaces survive. For example, exe C:\A B\s.exe and settings
    /// C:\S\x.json give "C:\A B\s.exe" --tray --settings "C:\S\x.json", with each path in quotes.
    /// </summary>
    internal static string StartupCommand(string exe, string settings) { return "\"" + exe + "\" --tray --settings \"" + settings + "\""; }
    /// <summary>
    /// CreateSubKey opens the key or creates it if it is missing. Disabling passes false to
    /// DeleteValue, so a value that is already absent is not an error.
    /// </summary>
    internal static void WriteStartup(bool enabled, string subkey, string command) { using (RegistryKey key = Registry.CurrentUser.CreateSubKey(subkey)) { if (enabled) { key.SetValue(StartupName, command, RegistryValueKind.String); } else { key.DeleteValue(StartupName, false); } } }
    /// <summary>
    /// True only when the value matches this exact command, ignoring case. An entry for another
    /// executable or another settings file counts as off, and a missing key also gives false.
    /// </summary>
    internal static bool ReadStartup(string subkey, string command) { using (RegistryKey key = Registry.CurrentUser.OpenSubKey(subkey)) { return key != null && string.Equals(key.GetValue(StartupName) as string, command, StringComparison.OrdinalIgnoreCase); } }

    /// <summary>
    /// Reads the view choice from a ".hub.json" file beside the settings file. A missing or
    /// unreadable file, a missing "simple" key, or any value other than true gives false, which
    /// means the advanced view.
    /// </summary>
    internal static bool ReadSimpleView(string settings) {
        try {
            Dictionary<string, object> values = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(settings + ".hub.json"));
            object value; return values != null && values.TryGetValue("simple", out value) && Equals(value, true);
        } catch { return false; }
    }
    internal static void SaveSimpleView(string settings, bool simple) {
        // Writes a uniquely named temp file first and then swaps it in, so readers never see a
        // half-written file; the finally block removes the temp file if the swap did not happen.
        string path = Path.GetFullPath(settings) + ".hub.json", temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        try {
            File.WriteAllText(temp, simple ? "{\"simple\":true}" : "{\"simple\":false}");
            // File.Replace needs the destination to exist, so the first save moves the temp file
            // into place instead.
            if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
        } finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>
    /// Returns the process exit code: 1 when the settings path cannot be resolved, and 0 after this
    /// hub closes or after handing off to an already-running hub.
    /// </summary>
    internal static int Launch(string[] args) {
        Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
        string id;
        // The id is the 64-character SHA-256 hex of the upper-cased absolute settings path, so
        // paths that differ only in case share one hub. Any failure here, such as an invalid path,
        // ends with exit code 1.
        try { using (SHA256 digest = SHA256.Create()) { id = BitConverter.ToString(digest.ComputeHash(Encoding.UTF8.GetBytes(ConfigPath(args).ToUpperInvariant()))).Replace("-", ""); } }
        catch { MessageBox.Show("The settings path is invalid.", "Field Atlas"); return 1; }
        string showName = @"Local\FieldAtlasHubShow-" + id;
        // Both kernel names derive from the same id: the mutex marks the running hub for this
        // settings file, and the event lets later launches reach it.
        using (Mutex mutex = new Mutex(false, @"Local\FieldAtlasHub-" + id)) using (EventWaitHandle show = new EventWaitHandle(false, EventResetMode.AutoReset, showName)) {
            // An abandoned mutex means the previous holder ended without releasing it; the wait
            // still grants ownership, so this process takes over.
            bool owner; try { owner = mutex.WaitOne(0); } catch (AbandonedMutexException) { owner = true; }
            // SoloDesktop.Hold receives owner by reference and may change it. The stream it
            // returns stays open until the hub exits and is disposed in the finally block below.
            FileStream held = SoloDesktop.Hold(@"Local\FieldAtlasHub-" + id, ref owner);
            // A non-owner sets the event and also sends the SoloDesktop signal, then exits with 0;
            // the running hub's lifecycle timer picks either one up and calls Reveal.
            if (!owner) { show.Set(); SoloDesktop.Signal(showName); return 0; }
            // The show event starts unset, so under Mono a signal left from before is dropped.
            SoloDesktop.Signalled(showName);
            // The mutex is released and the held stream disposed only after the message loop ends,
            // so a launch during shutdown still finds this hub as the owner.
            try { using (UploaderHub hub = new UploaderHub(args, show) { showName = showName }) Application.Run(hub); } finally { mutex.ReleaseMutex(); if (held != null) held.Dispose(); }
            return 0;
        }
    }

    /// <summary>
    /// Builds the whole window before the form is shown. The worker does not start here but in the
    /// Shown handler, once a window handle exists for BeginInvoke.
    /// </summary>
    internal UploaderHub(string[] arguments, EventWaitHandle signal) {
        config = ConfigPath(arguments);
        showEvent = signal;
        initialTray = System.Linq.Enumerable.Contains(arguments, "--tray");
        // The worker gets only the absolute --settings path, an optional --state-dir and an
        // optional --skip-update flag; every other launch argument stays with the hub.
        List<string> values = new List<string> { "--settings", config };
        string stateDir = UploaderSettings.Option(arguments, "--state-dir", null);
        if (stateDir != null) { values.Add("--state-dir"); values.Add(stateDir); }
        if (System.Linq.Enumerable.Contains(arguments, "--skip-update")) values.Add("--skip-update");
        args = values.ToArray();
        // The legacy .conf location comes from --config, or defaults to the executable's folder.
        // The imported flag is computed before Load runs, from whether the new settings file is
        // missing and the old one exists.
        string oldConfig = UploaderSettings.Option(arguments, "--config", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Field-Atlas-Uploader.conf"));
        bool imported = !File.Exists(config) && File.Exists(oldConfig);
        // A successful load sets the journal folder, the log's commander name and its verbosity. A
        // failure keeps the error text in settingsProblem and falls back to the default journal
        // folder, so the hub still opens.
        try { UploaderSettings settings = UploaderSettings.Load(config, oldConfig); folder = settings.Folder; UploaderLog.SetCommander(JournalFiles.CommanderName(settings.Folder)); UploaderLog.Configure(settings.VerboseLogging, settings.ApiKey, null, null); if (imported) AddActivity("info", "Imported previous settings; the .conf is no longer used."); }
        catch (Exception e) { settingsProblem = e.Message; folder = UploaderSettings.DefaultJournal; }
        // Log failures can be raised on any thread. BeginInvoke moves the work to the UI thread,
        // and an InvalidOperationException from a handle destroyed between the check and the call
        // is ignored.
        UploaderLog.Failed = message => { if (IsHandleCreated && !IsDisposed) try { BeginInvoke((Action)(() => { AddActivity("attention", message); tray.ShowBalloonTip(5000, "Field Atlas logging", message, ToolTipIcon.Warning); })); } catch (InvalidOperationException) { } };
        Text = "Field Atlas Solo"; AutoScaleMode = AutoScaleMode.None; FormBorderStyle = FormBorderStyle.None; MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen;
        // For example, a 144 DPI screen gives scale 1.5, so the 900 by 650 design becomes a 1350
        // by 975 window.
        using (Graphics probe = CreateGraphics()) scale = probe.DpiX / 96f;
        ClientSize = new Size(S(900), S(650)); BackColor = ColorTranslator.FromHtml("#0A0F18"); ForeColor = TextColor; Font = new Font("Segoe UI", 10.5f); DoubleBuffered = true;
        // A tray launch starts fully transparent, so the window does not flash before the Shown
        // handler hides it.
        if (initialTray) Opacity = 0;
        // Each state gets a full-colour icon and a dim copy at 55% of each channel; a channel of
        // 200 becomes (int)110.0 = 110. UpdateTrayIcon alternates between the two to make the icon
        // flicker.
        foreach (string state in new[] { "connecting", "online", "uploading", "pending", "retry", "attention", "stopping", "sleeping" }) {
            icons[state] = CreateTrayIcon(Signal(state)); Color sig = Signal(state);
            icons[state + "-dim"] = CreateTrayIcon(Color.FromArgb((int)(sig.R * .55), (int)(sig.G * .55), (int)(sig.B * .55)));
        }
        icons["brand"] = CreateTrayIcon(ColorTranslator.FromHtml("#FF922F"));
        Icon = icons["brand"];
        menu = new ContextMenuStrip { BackColor = ColorTranslator.FromHtml("#101826"), ForeColor = TextColor };
        menu.Items.Add("Open status hub", null, (s, e) => Reveal());
        menu.Items.Add("Launch web app", null, (s, e) => LaunchWebApp());
        menu.Items.Add("Sync now", null, (s, e) => Sync());
        menu.Items.Add("Update Solo now", null, (s, e) => SoloDesktop.RequestUpdate());
        menu.Items.Add("Settings", null, (s, e) => EditConfig());
        menu.Items.Add("Explorer overlays", null, (s, e) => EditOverlays());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Exit Field Atlas Solo", null, (s, e) => Quit());
        // The tray icon is visible from construction, showing the connecting icon until the
        // worker's first status report arrives.
        tray = new NotifyIcon { Icon = icons["connecting"], Text = "Field Atlas Uplink - connecting", ContextMenuStrip = menu, Visible = true };
        tray.DoubleClick += (s, e) => Reveal(); tray.BalloonTipClicked += (s, e) => Reveal();
        LinkLabel versionLink = new LinkLabel { Text = "Client S-1.0.0", LinkColor = Cyan, ActiveLinkColor = Amber, VisitedLinkColor = Cyan, LinkBehavior = LinkBehavior.AlwaysUnderline, BackColor = ColorTranslator.FromHtml("#070B12"), Font = new Font("Segoe UI", 9), AccessibleName = "Client version - open release notes" };
        // Clicking the version link opens the release notes built from the embedded resource; the
        // dialog is modal to this window and disposed when it closes.
        versionLink.SetBounds(S(450), S(10), S(125), S(22)); versionLink.LinkClicked += (s, e) => { using (Form notes = ReleaseNotesDialog()) notes.ShowDialog(this); };
        Controls.Add(versionLink); tips.SetToolTip(versionLink, "Read client release notes"); clientVersionLink = versionLink;
        // Minimise hides to the tray instead of minimising. Close goes through FormClosing, which
        // also only hides unless the hub is quitting or Windows is ending it.
        minimizeButton = AddButton("−", 810, 0, 44, 36, () => Hide(), false);
        closeButton = AddButton("×", 854, 0, 46, 36, () => Close(), false);
        // AddButton positions are in 96-DPI units; it scales them with S and adds the button to
        // the form.
        AddButton("Overlays", 410, 602, 114, 34, () => EditOverlays(), false);
        activityLink.Text = "View full activity"; activityLink.LinkColor = Cyan; activityLink.ActiveLinkColor = Amber; activityLink.BackColor = ColorTranslator.FromHtml("#0B111B"); activityLink.Font = new Font("Segoe UI", 9); activityLink.AccessibleName = "View and copy full recent activity";
        activityLink.LinkClicked += (s, e) => { using (Form dialog = ActivityDialog(activity)) dialog.ShowDialog(this); };
        Controls.Add(activityLink);
        AddButton("Hide to tray", 532, 602, 124, 34, () => Hide(), false);
        AddButton("Settings", 664, 602, 100, 34, () => EditConfig(), false);
        AddButton("Sync now", 772, 602, 104, 34, () => Sync(), true);
        // The startup and auto-update toggles sit at y 598 in the bottom bar, which puts them in
        // advancedControls, so simple view reaches them only through the burger menu.
        startup.SetBounds(S(24), S(598), S(190), S(44)); startup.ForeColor = TextColor; startup.BackColor = ColorTranslator.FromHtml("#070B12"); startup.AccessibleName = "Start with Windows";
        // The auto-update toggle stays disabled until RefreshAutoUpdate has read the server value.
        // Changes made by PaintAutoUpdate are ignored because autoUpdateLoading is set during
        // them.
        autoUpdate.SetBounds(S(222), S(598), S(178), S(44)); autoUpdate.ForeColor = TextColor; autoUpdate.BackColor = startup.BackColor; autoUpdate.AccessibleName = "Auto-update client"; autoUpdate.Enabled = false; autoUpdate.CheckedChanged += (s, e) => { if (!autoUpdateLoading) SaveAutoUpdate(); }; Controls.Add(autoUpdate);
        startupLoading = true;
        // An older entry that launches this executable with --tray --config is rewritten as the
        // current --settings command. The checkbox then shows whether the entry matches the
        // current command exactly.
        try { string expected = StartupCommand(Application.ExecutablePath, config); using (RegistryKey existing = Registry.CurrentUser.OpenSubKey(StartupKey)) { string original = existing == null ? null : existing.GetValue(StartupName) as string; if (original != null && original.StartsWith("\"" + Application.ExecutablePath + "\" --tray --config ", StringComparison.OrdinalIgnoreCase)) WriteStartup(true, StartupKey, expected); } startup.Checked = ReadStartup(StartupKey, expected); }
        catch { AddActivity("attention", "Could not read Windows startup setting."); }
        startupLoading = false;
        // A failed registry write flips the checkbox back under startupLoading, so the handler
        // does not run again for the revert, and tells the user.
        startup.CheckedChanged += (s, e) => { if (startupLoading) return; try { WriteStartup(startup.Checked, StartupKey, StartupCommand(Application.ExecutablePath, config)); AddActivity("info", startup.Checked ? "Windows startup enabled. Launches quietly into the tray." : "Windows startup disabled."); }
            catch { startupLoading = true; startup.Checked = !startup.Checked; startupLoading = false; MessageBox.Show(this, "Windows could not save the startup setting.", "Field Atlas"); } };
        Controls.Add(startup);
        // The account link stays hidden until UpdateStatus has both a user name and a page. Until
        // then OnPaint draws plain text in the same place.
        accountLink.SetBounds(S(24), S(550), S(352), S(32)); accountLink.BackColor = BackColor; accountLink.Font = new Font("Bahnschrift", 14f); accountLink.LinkColor = Cyan; accountLink.ActiveLinkColor = Amber; accountLink.VisitedLinkColor = Cyan; accountLink.LinkBehavior = LinkBehavior.HoverUnderline; accountLink.AutoEllipsis = true; accountLink.Visible = false; accountLink.AccessibleName = "Open your local Field Atlas"; accountLink.LinkClicked += (s, e) => LaunchWebApp(); Controls.Add(accountLink);
        // Collects every control added so far whose top is at or below S(598), which is the bottom
        // bar. Controls added after this line, such as viewToggle and the burger button, stay
        // visible in both views.
        advancedControls.AddRange(System.Linq.Enumerable.Where(System.Linq.Enumerable.Cast<Control>(Controls), c => c.Top >= S(598)));
        advancedControls.Add(clientVersionLink);
        viewToggle.SetBounds(S(24), S(48), S(184), S(28)); viewToggle.ForeColor = TextColor; viewToggle.BackColor = BackColor; viewToggle.AccessibleName = "Advanced view";
        // Checked means the advanced view, so the handler passes the negation to SetView.
        viewToggle.CheckedChanged += (s, e) => { if (!viewLoading) SetView(!viewToggle.Checked); }; Controls.Add(viewToggle);
        tips.SetToolTip(viewToggle, "Off: Simple view. On: Advanced view.");
        // Opens the menu below and to the left of the button's bottom-right corner, keeping it
        // within the narrow simple-view window.
        burgerButton = AddButton("☰", 344, 48, 32, 28, () => simpleMenu.Show(burgerButton, new Point(burgerButton.Width, burgerButton.Height), ToolStripDropDownDirection.BelowLeft), false);
        burgerButton.AccessibleName = "Client actions and settings";
        tips.SetToolTip(burgerButton, "Client actions and settings");
        simpleMenu.Renderer = new ToolStripProfessionalRenderer(new HubMenuColors());
        simpleMenu.BackColor = ColorTranslator.FromHtml("#101826"); simpleMenu.ForeColor = TextColor; simpleMenu.ShowItemToolTips = true;
        simpleMenu.Items.Add("Sync now", null, (s, e) => Sync());
        simpleMenu.Items.Add("Update Solo now", null, (s, e) => SoloDesktop.RequestUpdate());
        simpleMenu.Items.Add("Explorer overlays", null, (s, e) => EditOverlays());
        simpleMenu.Items.Add("Settings", null, (s, e) => EditConfig());
        simpleMenu.Items.Add("View full activity", null, (s, e) => { using (Form dialog = ActivityDialog(activity)) dialog.ShowDialog(this); });
        simpleMenu.Items.Add("Launch web app", null, (s, e) => LaunchWebApp());
        simpleMenu.Items.Add(new ToolStripSeparator());
        // These items flip the real controls, so the registry write, the server save, their guards
        // and their error handling all run exactly as for the controls themselves.
        simpleStartup = (ToolStripMenuItem)simpleMenu.Items.Add("Start with Windows", null, (s, e) => startup.Checked = !startup.Checked);
        // Does nothing while the auto-update control is disabled, that is, while the server value
        // is unknown or a request is in flight.
        simpleAutoUpdate = (ToolStripMenuItem)simpleMenu.Items.Add("Auto-update client", null, (s, e) => { if (autoUpdate.Enabled) autoUpdate.Checked = !autoUpdate.Checked; });
        simpleMenu.Items.Add(new ToolStripSeparator());
        simpleMenu.Items.Add("Client S-1.0.0 · release notes", null, (s, e) => { using (Form notes = ReleaseNotesDialog()) notes.ShowDialog(this); });
        // The item is disabled and only shows text; SyncSimpleMenu refreshes its text each time
        // the menu opens.
        simpleServerVersion = (ToolStripMenuItem)simpleMenu.Items.Add("Server " + serverVersion); simpleServerVersion.Enabled = false;
        simpleMenu.Items.Add(new ToolStripSeparator());
        simpleMenu.Items.Add("Hide to tray", null, (s, e) => Hide());
        simpleMenu.Items.Add("Exit Field Atlas Solo", null, (s, e) => Quit());
        simpleMenu.Opening += (s, e) => SyncSimpleMenu();
        // The saved view is applied before the first show, so the window appears at its final
        // size.
        ApplyView(ReadSimpleView(config));
        // A tray launch hides first and then restores opacity, so a later Reveal shows a normal
        // window. The worker starts only after the handle exists, because its Status callback uses
        // BeginInvoke.
        Shown += (s, e) => { if (initialTray) { Hide(); Opacity = 1; } StartWorker(); };
        // Minimising by any route, for example from the taskbar, sends the window to the tray
        // instead.
        Resize += (s, e) => { if (WindowState == FormWindowState.Minimized) Hide(); };
        // A left press in the top 36-unit strip releases mouse capture and sends the non-client
        // left-button-down message with the caption hit-test code, so Windows moves the borderless
        // window as if its title bar were dragged.
        MouseDown += (s, e) => { if (e.Button == MouseButtons.Left && e.Y < S(36)) { ReleaseCapture(); SendMessage(Handle, 0xA1, (IntPtr)2, IntPtr.Zero); } };
        // A Windows shutdown or Task Manager close stops the worker and hides the tray icon, then
        // lets the close proceed. Any other close is cancelled unless quitting is set: the window
        // hides and shows the tray hint once per session.
        FormClosing += (s, e) => { if (e.CloseReason == CloseReason.WindowsShutDown || e.CloseReason == CloseReason.TaskManagerClosing) { quitting = true; FieldAtlasUploader.RequestStop(); tray.Visible = false; } else if (!quitting) { e.Cancel = true; Hide(); if (!closeTipShown) { closeTipShown = true; tray.ShowBalloonTip(2500, "Field Atlas Uplink", "Uploads are still running in the tray. Use Exit Field Atlas Solo to stop.", ToolTipIcon.Info); } } };
        // 33 ms gives about 30 frames a second. Only the hub rectangle is invalidated, which in
        // design units is 24,60 with size 352 by 360.
        timer.Interval = 33; timer.Tick += (s, e) => Invalidate(new Rectangle(S(24), S(60), S(352), S(360)));
        // The animation runs only while the window is visible, the state is not sleeping, and
        // Windows UI effects are on. Each time the window becomes visible, the auto-update
        // preference is re-read on the next tick.
        VisibleChanged += (s, e) => { if (Visible && state != "sleeping" && SystemInformation.UIEffectsEnabled) timer.Start(); else timer.Stop(); if (Visible) nextAutoUpdateRead = DateTime.MinValue; };
        // Runs four times a second for the whole lifetime of the form.
        lifecycle.Interval = 250; lifecycle.Tick += (s, e) => {
            // When a conflicting uploader is detected, Solo's hub quits before showing the message.
            if (!quitting && SoloDesktop.Ready && SoloDesktop.UploaderConflict()) { Quit(); SoloDesktop.ConflictMessage(); return; }
            // Polls for external setting changes, but not while the settings dialog is open, a
            // restart is in progress or the hub is quitting. A change updates the folder and
            // restarts the worker without a manual sync.
            if (!quitting && !editing && !restarting) SoloDesktop.Poll(this, () => { folder = SoloDesktop.Current.folder; Restart(false); });
            // Tray flicker advances here, in 250 ms steps, even when the window is hidden and the
            // paint timer is stopped.
            UpdateTrayIcon();
            // A show request arrives either through the auto-reset event, which is consumed by
            // this wait, or through the SoloDesktop signal.
            if (showEvent != null && (showEvent.WaitOne(0) || SoloDesktop.Signalled(showName))) Reveal();
            // Quit leaves the form open while the worker runs; this check closes it once the
            // worker has finished or was never started.
            if (quitting && (worker == null || worker.IsCompleted)) Close();
            // Reads the auto-update preference only while the window is visible and idle, and no
            // more often than the 30 second spacing that RefreshAutoUpdate sets.
            if (Visible && !quitting && !editing && !restarting && !autoUpdateBusy && DateTime.UtcNow >= nextAutoUpdateRead) RefreshAutoUpdate();
        };
        lifecycle.Start();
    }

    /// <summary>
    /// Copies the current control state into the simple menu each time it opens. The null check
    /// covers calls that arrive before the menu items exist.
    /// </summary>
    void SyncSimpleMenu() {
        if (simpleStartup == null) return;
        simpleStartup.Checked = startup.Checked;
        // The checkmark shows the value the server confirmed, not a change the user has just made
        // that is still unconfirmed, and it reuses the control's hint as the item tooltip.
        simpleAutoUpdate.Checked = autoUpdateConfirmed; simpleAutoUpdate.Enabled = autoUpdate.Enabled; simpleAutoUpdate.ToolTipText = autoUpdate.AccessibleDescription;
        simpleServerVersion.Text = "Server " + serverVersion;
    }

    /// <summary>
    /// The view changes at once. If saving the preference fails, an attention entry is added and
    /// the new view lasts for this session only.
    /// </summary>
    void SetView(bool simple) {
        ApplyView(simple);
        try { SaveSimpleView(config, simple); } catch { AddActivity("attention", "View changed for this session; the view preference could not be saved."); }
    }

    void ApplyView(bool simple) {
        simpleView = simple;
        SuspendLayout();
        // Design sizes are 400 by 590 for the simple view and 900 by 650 for the advanced view,
        // scaled by S.
        ClientSize = new Size(S(simple ? 400 : 900), S(simple ? 590 : 650));
        foreach (Control control in advancedControls) control.Visible = !simple;
        // The activity link appears only in the advanced view and only when there is at least one
        // entry to open.
        activityLink.Visible = !simple && activity.Count > 0;
        // The window buttons move to the right edge of the chosen width: 310 + 44 = 354 and 354 +
        // 46 = 400 for the simple view, and 810 + 44 = 854 and 854 + 46 = 900 for the advanced
        // view.
        burgerButton.Visible = simple; minimizeButton.Left = S(simple ? 310 : 810); closeButton.Left = S(simple ? 354 : 854);
        // viewLoading blocks the toggle's handler, so setting the toggle from code does not call
        // SetView and save again.
        viewLoading = true; viewToggle.Checked = !simple; viewToggle.Caption = simple ? "Simple view" : "Advanced view";
        viewToggle.AccessibleDescription = simple ? "Simple view. Turn on for Advanced." : "Advanced view. Turn off for Simple.";
        viewLoading = false;
        viewToggle.Invalidate(); ResumeLayout();
        // Only a visible window is moved. It is clamped into the working area after the resize:
        // with the area's right edge at 1920, width 1350 and Left 800, Left becomes max(0,
        // min(800, 570)) = 570.
        if (Visible && ShowInTaskbar) { Rectangle area = Screen.FromControl(this).WorkingArea; Location = new Point(Math.Max(area.Left, Math.Min(Left, area.Right - Width)), Math.Max(area.Top, Math.Min(Top, area.Bottom - Height))); }
        Invalidate();
    }

    /// <summary>
    /// Puts the confirmed server state into the control and the simple menu. autoUpdateLoading
    /// keeps the CheckedChanged handler from treating this as a user change.
    /// </summary>
    void PaintAutoUpdate(string hint) {
        autoUpdateLoading = true;
        autoUpdate.Checked = autoUpdateConfirmed;
        // Editable only when the server value is known and no request is in flight; otherwise the
        // toggle shows the last confirmed value and the hint.
        autoUpdate.Enabled = autoUpdateKnown && !autoUpdateBusy;
        autoUpdate.Hint = hint;
        autoUpdate.AccessibleDescription = hint + ". Shared with Config & Link on the web app.";
        tips.SetToolTip(autoUpdate, autoUpdate.AccessibleDescription);
        autoUpdateLoading = false;
        autoUpdate.Invalidate(); SyncSimpleMenu();
    }
    /// <summary>
    /// Starts from the lifecycle timer and from nothing else. The next read is booked 30 seconds
    /// ahead before the await, and the captured generation makes results from an earlier worker run
    /// count for nothing.
    /// </summary>
    async void RefreshAutoUpdate() {
        if (autoUpdateBusy) return;
        autoUpdateBusy = true;
        int generation = runGeneration;
        nextAutoUpdateRead = DateTime.UtcNow.AddSeconds(30);
        PaintAutoUpdate("Checking…");
        try {
            UploaderSettings settings = UploaderSettings.Load(config, null);
            // WebAppPage throws for a server address it does not accept; that lands in the catch
            // block and the hint reads Unavailable.
            Uri web = new Uri(WebAppPage(settings.Url, ""));
            UploaderAutoUpdatePreference preference = await UploaderAutoUpdatePreference.Request(web, settings.ApiKey);
            // A return from inside try still runs the finally block, which clears busy and
            // repaints, so the control never stays in the Checking state.
            if (IsDisposed || generation != runGeneration) return;
            autoUpdateConfirmed = preference.Enabled; autoUpdateKnown = true;
        } catch {
            // A failure marks the value unknown only if it came from the current run, so it cannot
            // clear a value that a newer run has already read.
            if (!IsDisposed && generation == runGeneration) autoUpdateKnown = false;
        } finally { autoUpdateBusy = false; if (!IsDisposed) PaintAutoUpdate(autoUpdateKnown ? "Solo update channel" : "Unavailable · check link"); }
    }
    /// <summary>
    /// Runs when the user changes the toggle. The requested value is taken first, because each
    /// PaintAutoUpdate call resets the checkbox to the confirmed value. When the save cannot
    /// proceed, that repaint simply undoes the change.
    /// </summary>
    async void SaveAutoUpdate() {
        bool requested = autoUpdate.Checked;
        if (autoUpdateBusy || !autoUpdateKnown || editing || quitting) { PaintAutoUpdate("Solo update channel"); return; }
        autoUpdateBusy = true;
        int generation = runGeneration;
        PaintAutoUpdate("Saving…");
        try {
            UploaderSettings settings = UploaderSettings.Load(config, null);
            Uri web = new Uri(WebAppPage(settings.Url, ""));
            // Reads the current server value first; it supplies the consent version and becomes
            // the confirmed value even if the user declines.
            UploaderAutoUpdatePreference server = await UploaderAutoUpdatePreference.Request(web, settings.ApiKey);
            if (IsDisposed || generation != runGeneration) return;
            autoUpdateConfirmed = server.Enabled;
            if (requested) {
                // Enabling requires the server's consent version to equal the one this client
                // supports. A mismatch throws into the catch block, which shows the reason.
                if (server.ConsentVersion != UploaderAutoUpdatePreference.SupportedConsent) throw new Exception("Update terms have changed. Review them in Config & Link on the web app.");
                // The default button is No. Declining returns, and the finally block repaints the
                // control to the unchanged confirmed value.
                if (MessageBox.Show(this, "Enable automatic Solo updates?\n\nSolo will download its own MSI from solo-updates.example over HTTPS, verify its hash and product identity, then close the hub, overlays and local engine to install and restart. Your journals and saved local settings are retained.\n\nThis is separate from Windows uploader updates. You can turn it off here or in Solo Config & Link. An installation already underway may finish.", "Solo automatic updates", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            }
            // The consent version is sent only when enabling; disabling sends null.
            UploaderAutoUpdatePreference saved = await UploaderAutoUpdatePreference.Request(web, settings.ApiKey, requested, requested ? server.ConsentVersion : null);
            if (IsDisposed || generation != runGeneration) return;
            autoUpdateConfirmed = saved.Enabled; autoUpdateKnown = true;
            AddActivity("online", saved.Enabled ? "Automatic client updates enabled. Synced with Config & Link." : "Automatic client updates disabled. Synced with Config & Link.");
        } catch (Exception e) {
            if (!IsDisposed && generation == runGeneration) {
                autoUpdateKnown = false; AddActivity("attention", "Automatic update setting was not confirmed. Refreshing from server.");
                MessageBox.Show(this, e is TaskCanceledException ? "The server did not respond. The change is not confirmed; reconnect to check the setting." : e.Message, "Field Atlas automatic updates");
            }
        } finally { autoUpdateBusy = false; nextAutoUpdateRead = DateTime.MinValue; if (!IsDisposed) PaintAutoUpdate(autoUpdateKnown ? "Solo update channel" : "Unavailable · check link"); }
    }
    /// <summary>
    /// Converts design units to pixels, rounding to the nearest whole number; at scale 1.25, S(36)
    /// = 45.
    /// </summary>
    int S(float value) { return (int)Math.Round(value * scale); }
    /// <summary>
    /// Primary buttons are amber with bold dark text, and the others are dark with a grey border.
    /// Position and size are in design units, and the click runs the given action.
    /// </summary>
    Button AddButton(string text, int x, int y, int width, int height, Action action, bool primary) {
        Button b = new Button { Text = text, FlatStyle = FlatStyle.Flat, BackColor = primary ? Amber : ColorTranslator.FromHtml("#101826"), ForeColor = primary ? ColorTranslator.FromHtml("#070B12") : TextColor, Cursor = Cursors.Hand, Font = new Font("Segoe UI", 10.5f, primary ? FontStyle.Bold : FontStyle.Regular) };
        b.FlatAppearance.BorderColor = primary ? Amber : ColorTranslator.FromHtml("#33445E"); b.SetBounds(S(x), S(y), S(width), S(height)); b.Click += (s, e) => action(); Controls.Add(b); return b;
    }

    internal static string WebAppPage(string server, string accountPage) {
        Uri url;
        if (!Uri.TryCreate(server, UriKind.Absolute, out url) || url.UserInfo.Length > 0 || url.Query.Length > 0 || url.Fragment.Length > 0 || url.AbsolutePath != "/" || (url.Scheme != "https" && !(url.Scheme == "http" && (url.Host == "localhost" || url.Host == "127.0.0.1")))) throw new Exception("Check the server address in Settings.");
        Uri landing;
        return Uri.TryCreate(accountPage, UriKind.Absolute, out landing) && landing.Scheme == url.Scheme && landing.Authority == url.Authority && landing.UserInfo.Length == 0 && landing.Query.Length == 0 ? landing.AbsoluteUri : url.AbsoluteUri;
    }

    /// <summary>
    /// Opens the account page the worker last reported, or the server root when none has been
    /// reported. Any failure, whether a bad address or a browser that will not start, gives an
    /// activity entry and a balloon.
    /// </summary>
    void LaunchWebApp() {
        try {
            UploaderSettings settings = UploaderSettings.Load(config, null);
            string page = WebAppPage(settings.Url, connectedPage);
            SoloDesktop.OpenPage(page);
        } catch { AddActivity("attention", "Could not open your browser. Check the server address in Settings, or open Field Atlas manually."); tray.ShowBalloonTip(4000, "Field Atlas", "Could not open the web app. Check the server address in Settings, or open Field Atlas manually.", ToolTipIcon.Warning); }
    }

    /// <summary>
    /// Show, then restore the window state, then activate, so a hidden or minimised window comes to
    /// the front in its normal size.
    /// </summary>
    void Reveal() { Show(); WindowState = FormWindowState.Normal; Activate(); }
    /// <summary>
    /// editing blocks a second dialog and also pauses the lifecycle poll and the auto-update reads.
    /// A saved dialog updates the folder, clears the settings problem, re-arms the attention
    /// balloon and restarts the worker.
    /// </summary>
    void EditConfig() {
        if (editing || quitting) return; editing = true;
        try {
        // Settings that cannot be loaded open the dialog with defaults rather than failing.
        UploaderSettings current; try { current = UploaderSettings.Load(config, null); } catch { current = new UploaderSettings(); }
        using (SettingsDialog dialog = new SettingsDialog(config, current)) { if (dialog.ShowDialog(this) == DialogResult.OK) { folder = dialog.Saved.Folder; settingsProblem = ""; attentionNotified = false; AddActivity("info", "Settings saved. Reconnecting."); Restart(false); } }
        } finally { editing = false; }
    }
    /// <summary>
    /// Overlays exist only after StartOverlays succeeded with an existing settings file; otherwise
    /// the user is sent to Settings first.
    /// </summary>
    void EditOverlays() { if (overlays != null) overlays.Configure(this); else MessageBox.Show(this, "Open Settings and select your journal folder first.", "Field Atlas"); }
    /// <summary>
    /// Runs on every worker start: the previous overlays are disposed and new ones are built from
    /// freshly loaded settings. A missing settings file or a failure leaves overlays null and adds
    /// an attention entry.
    /// </summary>
    void StartOverlays() { try { if (overlays != null) overlays.Dispose(); overlays = null; if (File.Exists(config)) overlays = new ExplorerOverlays(config, UploaderSettings.Load(config, null)); } catch { overlays = null; AddActivity("attention", "Explorer overlays could not start. Check the journal and settings folders."); } }
    /// <summary>
    /// Resets everything tied to one run: the auto-update state, the server version, the account
    /// fields and the overlays. It then starts a new worker under a new generation number.
    /// </summary>
    void StartWorker(bool manual = false) {
        autoUpdateKnown = false; autoUpdateConfirmed = false; nextAutoUpdateRead = DateTime.MinValue; PaintAutoUpdate("Checking…");
        StartOverlays(); serverVersion = "Checking…"; connectedPage = ""; accountLink.Visible = false; connectedUser = ""; accountNotice = "Not verified yet"; int generation = ++runGeneration; Invalidate();
        // The run is reset first, and only then is a manual sync requested for the new run.
        FieldAtlasUploader.ResetRun();
        if (manual) FieldAtlasUploader.RequestManualSync();
        // The callback may run on the worker thread. It posts to the UI thread, and there it
        // applies the message only if its generation still matches, so a replaced worker cannot
        // change the display.
        FieldAtlasUploader.Status = (mode, message) => { if (IsDisposed || !IsHandleCreated) return; try { BeginInvoke((Action)(() => { if (generation == runGeneration) UpdateStatus(mode, message); })); } catch (InvalidOperationException) { } };
        // Execute runs on the thread pool; its task is awaited by Restart and checked by the
        // lifecycle timer before the form closes.
        worker = Task.Run(() => FieldAtlasUploader.Execute(args, false));
    }
    /// <summary>
    /// Sync now restarts the worker with the manual flag set.
    /// </summary>
    void Sync() { Restart(true); }
    /// <summary>
    /// Only one restart runs at a time. It stops the old worker and waits for it before starting a
    /// new one, so two workers never run together. A quit or dispose during the wait cancels the
    /// new start.
    /// </summary>
    async void Restart(bool manual) {
        if (quitting || restarting) return; restarting = true;
        try {
            FieldAtlasUploader.RequestStop();
            if (worker != null) await worker;
            if (quitting || IsDisposed) return;
            // Resetting stateStarted restarts the connecting animation from its beginning.
            state = "connecting"; stateStarted = clock.Elapsed.TotalSeconds; detail = "Establishing uplink to Field Atlas"; StartWorker(manual);
        } finally { restarting = false; }
    }
    void Quit() {
        // The worker is asked to stop. If it is still running, the lifecycle timer closes the form
        // when it finishes. Under Mono the timer always closes it: a message box shown right after
        // closing the main form there takes the loop's quit message, and the hub would never exit.
        if (quitting) return; quitting = true; state = "stopping"; detail = "Stopping uploads safely"; FieldAtlasUploader.RequestStop();
        // Closes now only if no worker is running and the platform is not Mono; otherwise the
        // lifecycle timer closes the form.
        if ((worker == null || worker.IsCompleted) && !SoloDesktop.Mono) Close();
    }
    /// <summary>
    /// Every call is logged with a "hub-" prefix, but only online, retry, attention and pending
    /// entries enter the visible list. An entry is an 8-character time plus two spaces and the
    /// message, and OnPaint relies on that layout. The list keeps the newest 50.
    /// </summary>
    void AddActivity(string mode, string message) { UploaderLog.Write("hub-" + mode, message); if (mode != "online" && mode != "retry" && mode != "attention" && mode != "pending") return; activity.Insert(0, DateTime.Now.ToString("HH:mm:ss") + "  " + message); activityModes.Insert(0, mode); if (activity.Count > 50) { activity.RemoveAt(50); activityModes.RemoveAt(50); } if (IsHandleCreated) Invalidate(); }
    /// <summary>
    /// Applies one worker report on the UI thread. Some modes only update fields and return; the
    /// rest change state, detail, the tray text and icon, and trigger a repaint.
    /// </summary>
    internal void UpdateStatus(string mode, string message) {
        // Once the state is online or pending, a connecting report does not take it back to
        // connecting.
        if (mode == "connecting" && (state == "online" || state == "pending")) return;
        if (mode == "heartbeat") return;
        // The paint timer is handled before the quitting check, so a sleeping report stops the
        // animation even while shutting down.
        if (mode == "sleeping") timer.Stop(); else if (Visible && SystemInformation.UIEffectsEnabled) timer.Start();
        if (quitting) return;
        // A ready update makes the hub quit, which stops the worker before the form closes.
        if (mode == "update-ready") { Quit(); return; }
        if (mode == "live-retry") { AddActivity("pending", "Live feed retry: " + message); return; }
        if (mode == "server-version") { serverVersion = message; Invalidate(); return; }
        // The link appears only when a user name is also known; an account report that arrives
        // later hides it again and clears the page.
        if (mode == "account-page") { connectedPage = message; accountLink.Text = "Launch Field Atlas Solo ↗"; accountLink.Visible = connectedUser.Length > 0 && connectedPage.Length > 0; Invalidate(); return; }
        // An empty account name means the server did not return one, and OnPaint shows the notice
        // in its place.
        if (mode == "account") { connectedPage = ""; accountLink.Visible = false; connectedUser = message; accountNotice = message.Length > 0 ? "" : "Unavailable - update server"; Invalidate(); return; }
        // Attention clears the account details and then goes on to the normal state change below.
        if (mode == "attention") { connectedPage = ""; accountLink.Visible = false; connectedUser = ""; accountNotice = "Not verified"; }
        string previous = state;
        // For "Synced a.log", currentFile becomes "a.log" after the 7-character prefix is removed,
        // and the activity entry reads "Uploaded a.log". The state shows uploading.
        if (mode == "synced") { uploaded++; lastUpload = DateTime.Now; currentFile = message.StartsWith("Synced ") ? message.Substring(7) : message; AddActivity("online", message.Replace("Synced ", "Uploaded ")); state = "uploading"; }
        else if (mode == "skipped") { skipped++; Invalidate(); return; }
        else { state = mode; if (mode == "uploading") currentFile = message; if (mode == "retry" || mode == "attention" || mode == "pending") AddActivity(mode, message); }
        // On entering online from connecting, the connecting fade's progress is carried over.
        // After 1.25 s of connecting, Ease((1.25 - 0.9) / 0.7) = Ease(0.5) = 0.5, so
        // connectedFromFirst = 0.5. Any state change restarts stateStarted.
        if (previous != state) { if (state == "online") { finishConnection = previous == "connecting"; connectedFromFirst = finishConnection ? 1f - Ease((clock.Elapsed.TotalSeconds - stateStarted - .9) / .7) : 0; } stateStarted = clock.Elapsed.TotalSeconds; }
        detail = message;
        // The balloon is shown once per attention episode; reaching online re-arms it.
        if (state == "attention" && !attentionNotified) { attentionNotified = true; tray.ShowBalloonTip(3500, "Field Atlas needs attention", "Open Settings to check your connection details.", ToolTipIcon.Warning); }
        if (state == "online") attentionNotified = false;
        tray.Text = "Field Atlas Uplink - " + state + " - " + uploaded + " uploaded";
        // Tray text longer than 63 characters is rejected by NotifyIcon, so it is cut to that
        // length.
        if (tray.Text.Length > 63) tray.Text = tray.Text.Substring(0, 63);
        UpdateTrayIcon(); AccessibleDescription = state + ": " + detail;
        tips.SetToolTip(this, detail);
        Invalidate();
    }
    /// <summary>
    /// States without their own colour, such as connecting, stopping and sleeping, share one
    /// default colour.
    /// </summary>
    static Color Signal(string mode) { return mode == "online" ? Cyan : mode == "uploading" ? ColorTranslator.FromHtml("#FF9A2E") : mode == "retry" ? ColorTranslator.FromHtml("#FF5B4A") : mode == "attention" || mode == "pending" ? ColorTranslator.FromHtml("#F4D35E") : ColorTranslator.FromHtml("#6FB3C4"); }
    /// <summary>
    /// Busy and problem states flicker: the dim icon shows in every odd 0.75 s step since the state
    /// started, so at 0.8 s, (int)(0.8 / 0.75) = 1 gives dim. The reference check avoids
    /// reassigning the icon that is already shown.
    /// </summary>
    void UpdateTrayIcon() { if (quitting || IsDisposed) return; bool flicker = state == "connecting" || state == "uploading" || state == "pending" || state == "retry" || state == "attention"; string key = state + ((flicker && SystemInformation.UIEffectsEnabled && (int)((clock.Elapsed.TotalSeconds - stateStarted) / .75) % 2 == 1) ? "-dim" : ""); Icon next; if (icons.TryGetValue(key, out next) && !ReferenceEquals(tray.Icon, next)) tray.Icon = next; }
    /// <summary>
    /// The polygons are filled in alternate mode, so nested outlines cut holes. The matrix maps the
    /// mark's design coordinates into the bounds; for 32 by 32 the scale is 0.2607 × 0.5 ≈ 0.130,
    /// and the point 204, 118.25 lands near 27.8, 8.5.
    /// </summary>
    static void DrawBrandMark(Graphics g, RectangleF bounds, Color color) {
        using (GraphicsPath path = new GraphicsPath(FillMode.Alternate)) {
            path.AddPolygon(new PointF[] {
                new PointF(204f, 118.25f), new PointF(204f, 232.625f), new PointF(113.125f, 279.375f),
                new PointF(23.5f, 233.375f), new PointF(23.5f, 119.125f), new PointF(114.75f, 72.25f)
            });
            path.AddPolygon(new PointF[] {
                new PointF(113.75f, 90.375f), new PointF(39.25f, 127.875f), new PointF(39.25f, 223.75f),
                new PointF(113.875f, 261.125f), new PointF(188.25f, 223.75f), new PointF(188.25f, 127.75f)
            });
            path.AddPolygon(new PointF[] { new PointF(54f, 213.625f), new PointF(54f, 137.875f), new PointF(69.75f, 148f), new PointF(69.75f, 203.75f) });
            path.AddPolygon(new PointF[] { new PointF(115f, 106.875f), new PointF(174.875f, 136.5f), new PointF(159.875f, 146.125f), new PointF(115f, 124f) });
            path.AddPolygon(new PointF[] { new PointF(174.75f, 214f), new PointF(115f, 243.75f), new PointF(115f, 226.75f), new PointF(159.625f, 204.5f) });
            using (Matrix transform = new Matrix(.2607f * bounds.Width / 64f, 0, 0, .2607f * bounds.Height / 64f, bounds.X + 2.344f * bounds.Width / 64f, bounds.Y - 13.8365f * bounds.Height / 64f)) path.Transform(transform);
            using (SolidBrush brush = new SolidBrush(color)) g.FillPath(brush, path);
        }
    }
    /// <summary>
    /// Draws the mark on a 32-pixel bitmap. The icon returned is a clone, so it no longer depends
    /// on the GetHicon handle that the finally block destroys.
    /// </summary>
    static Icon CreateTrayIcon(Color color) {
        using (Bitmap bitmap = new Bitmap(32, 32)) using (Graphics g = Graphics.FromImage(bitmap)) { g.SmoothingMode = SmoothingMode.AntiAlias; DrawBrandMark(g, new RectangleF(0, 0, 32, 32), color); IntPtr h = bitmap.GetHicon(); try { return (Icon)Icon.FromHandle(h).Clone(); } finally { DestroyIcon(h); } }
    }
    /// <summary>
    /// Size is in points and becomes pixels at 96 DPI, so 9 gives 12 pixels; the Graphics is
    /// already scaled by OnPaint. Text stays within whole lines of the box and ends in an ellipsis
    /// when it overflows; wrap false keeps it on one line.
    /// </summary>
    void Label(Graphics g, string text, float size, Color color, float x, float y, float w, float h, bool strong=false, bool center=false, string face="Segoe UI", bool wrap=true) { using (Font font = new Font(face, size * 96 / 72, strong ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel)) using (SolidBrush brush = new SolidBrush(color)) using (StringFormat f = new StringFormat { FormatFlags = StringFormatFlags.LineLimit | (wrap ? 0 : StringFormatFlags.NoWrap), Trimming = StringTrimming.EllipsisCharacter, Alignment = center ? StringAlignment.Center : StringAlignment.Near }) g.DrawString(text, font, brush, new RectangleF(x,y,w,h), f); }

    /// <summary>
    /// Finds the release whose version is S-1.0.0 and lists each string in its client array as a
    /// bulleted paragraph under a heading with the release date. Entries that are not strings are
    /// skipped, and when the release is missing a fixed message is returned.
    /// </summary>
    internal static string ClientNotes(string json) {
        Dictionary<string, object> notes = OverlayJson.Obj(OverlayJson.New().DeserializeObject(json));
        Dictionary<string, object> release = System.Linq.Enumerable.FirstOrDefault(OverlayJson.Rows(OverlayJson.Get(notes, "releases")), r => OverlayJson.Str(r, "version", "") == "S-1.0.0");
        if (release == null) return "Release notes are not available for this version.";
        IEnumerable items = OverlayJson.Get(release, "client") as IEnumerable;
        StringBuilder text = new StringBuilder("Client S-1.0.0 - " + OverlayJson.Str(release, "date", "") + Environment.NewLine + Environment.NewLine);
        if (items != null) foreach (object item in items) if (item is string) text.Append("- ").Append((string)item).Append(Environment.NewLine).Append(Environment.NewLine);
        return text.ToString();
    }

    /// <summary>
    /// Reads the notes from the embedded resource. A missing resource keeps the default text and a
    /// parsing failure gives the could-not-be-read text. The caller owns and disposes the returned
    /// form.
    /// </summary>
    internal static Form ReleaseNotesDialog() {
        string notes = "Release notes are not available for this version.";
        try { using (Stream stream = typeof(UploaderHub).Assembly.GetManifestResourceStream("FieldAtlas.ReleaseNotes")) if (stream != null) using (StreamReader reader = new StreamReader(stream)) notes = ClientNotes(reader.ReadToEnd()); }
        catch { notes = "Release notes could not be read."; }
        Form dialog = new Form { Text = "Field Atlas - Client release notes", ClientSize = new Size(660, 440), StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false, BackColor = Color.FromArgb(10, 20, 28), ForeColor = TextColor, Font = new Font("Segoe UI", 10) };
        TextBox content = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, WordWrap = true, Text = notes, Dock = DockStyle.Fill, BackColor = dialog.BackColor, ForeColor = TextColor, BorderStyle = BorderStyle.None };
        dialog.Padding = new Padding(18); dialog.Controls.Add(content);
        Button close = new Button { Text = "Close", Dock = DockStyle.Bottom, Height = 32, DialogResult = DialogResult.OK }; dialog.Controls.Add(close); dialog.AcceptButton = close; dialog.CancelButton = close;
        // When shown, the selection is cleared to the start of the text and focus goes to Close,
        // so Enter or Escape closes the dialog.
        dialog.Shown += (s, e) => { content.Select(0, 0); dialog.ActiveControl = close; };
        return dialog;
    }

    /// <summary>
    /// Lists the entries in the order given, newest first for the hub, separated by blank lines in
    /// a read-only box the user can copy from. The caller disposes the form.
    /// </summary>
    internal static Form ActivityDialog(IEnumerable<string> entries) {
        Form dialog = new Form { Text = "Field Atlas - Recent activity", ClientSize = new Size(760, 440), StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, BackColor = Color.FromArgb(10, 20, 28), ForeColor = TextColor, Font = new Font("Segoe UI", 10), Padding = new Padding(16) };
        TextBox content = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, WordWrap = true, Text = string.Join(Environment.NewLine + Environment.NewLine, entries), Dock = DockStyle.Fill, BackColor = dialog.BackColor, ForeColor = TextColor, BorderStyle = BorderStyle.None, AccessibleName = "Complete activity messages - select text to copy" };
        dialog.Controls.Add(content);
        Button close = new Button { Text = "Close", Dock = DockStyle.Bottom, Height = 32, DialogResult = DialogResult.OK };
        dialog.Controls.Add(close); dialog.AcceptButton = close; dialog.CancelButton = close;
        return dialog;
    }
    void Rule(Graphics g,float x,float y,float width) { using (Pen pen = new Pen(Line)) g.DrawLine(pen,x,y,x+width,y); }
    /// <summary>
    /// Scaling the Graphics by scale lets all drawing below use the same 96-DPI design coordinates
    /// that S uses for the controls.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e); Graphics g=e.Graphics; g.ScaleTransform(scale,scale); g.SmoothingMode=SmoothingMode.AntiAlias; g.TextRenderingHint=TextRenderingHint.ClearTypeGridFit;
        float width=simpleView?400:900,height=simpleView?590:650;
        // The dark title strip spans the current width; the bottom bar and the right-hand panel
        // exist only in the advanced view.
        using (SolidBrush dark = new SolidBrush(ColorTranslator.FromHtml("#070B12"))) { g.FillRectangle(dark, 0, 0, width, 36); if (!simpleView) g.FillRectangle(dark, 0, 586, 900, 64); }
        if (!simpleView) using (SolidBrush panel = new SolidBrush(ColorTranslator.FromHtml("#0B111B"))) g.FillRectangle(panel, 400, 36, 500, 550);
        using (Pen frame=new Pen(Line)) { g.DrawRectangle(frame,0,0,width-1,height-1); if (!simpleView) g.DrawLine(frame,400,36,400,586); }
        Rule(g,0,36,width); if (!simpleView) Rule(g,0,586,900); Color signal=Signal(state);
        DrawBrandMark(g, new RectangleF(15, 8, 19, 19), ColorTranslator.FromHtml("#FF922F"));
        Label(g,"Field Atlas Solo",10,TextColor,40,9,simpleView?260:330,24); if (!simpleView) Label(g,"Server " + serverVersion,9,Muted,585,10,213,22);
        DrawHub(g,signal);
        Label(g,"UPLINK STATUS",9,Muted,24,418,352,22,true,true,"Bahnschrift");
        // Unrecognised states, and connecting itself, show CONNECTING.
        string big = state == "sleeping" ? "SLEEPING" : state == "pending" ? "ONLINE / PENDING" : state == "online" ? "ONLINE" : state == "uploading" ? "UPLOADING" : state == "retry" ? "OFFLINE" : state == "attention" ? "ACTION REQUIRED" : state == "stopping" ? "STOPPING" : "CONNECTING";
        Label(g,big,22.5f,signal,16,440,368,44,true,true,"Bahnschrift");
        // States without a fixed summary, such as connecting and stopping, show the latest detail
        // text.
        string summary = state == "sleeping" ? "Game closed · automatic uploads paused" : state == "pending" ? "Connected · some journals need retry" : state == "online" ? "Idle · watching for new journal entries" : state == "uploading" ? "Transmitting journal data" : state == "retry" ? (detail.IndexOf("heartbeat", StringComparison.OrdinalIgnoreCase) >= 0 ? "Server heartbeat failed · retrying" : "Connection or upload failed · retrying") : state == "attention" ? "Uploads paused · check Settings" : detail;
        Label(g,summary,10,Secondary,24,484,352,28,false,true);
        Rule(g,24,520,352); Label(g,connectedUser.Length > 0 && (state == "retry" || state == "connecting") ? "LOCAL WEB APP" : "LOCAL ATLAS",9,Muted,24,531,350,20,true,false,"Bahnschrift");
        // The plain text is drawn only while the link is hidden, so the two never overlap in the
        // same place.
        if (!accountLink.Visible) Label(g, connectedUser.Length > 0 ? connectedUser : accountNotice, 14, connectedUser.Length > 0 ? TextColor : Muted, 24,550,352,32,false,false,"Bahnschrift");
        // The simple view stops here; everything below draws the right-hand advanced panel.
        if (simpleView) return;

        // In a problem state a tinted panel shows the detail. Its height is the measured text
        // height plus 44, clamped to between 90 and 126, and the sections below shift down to 80
        // plus that height. A 30-pixel text gives 74, clamped to 90, so panelY = 170.
        bool problem=state=="retry"||state=="attention"||state=="pending"; float panelY=62; if(problem) { float textHeight; using(Font bodyFont=new Font("Segoe UI", 13, FontStyle.Regular, GraphicsUnit.Pixel)) textHeight=Math.Max(90,Math.Min(126,(float)Math.Ceiling(g.MeasureString(detail,bodyFont,422).Height)+44)); using(SolidBrush b=new SolidBrush(Color.FromArgb(18,signal))) g.FillRectangle(b,424,60,452,textHeight); using(Pen p=new Pen(signal,2)) g.DrawLine(p,424,60,424,60+textHeight); Label(g,state=="attention"?"Check your connection settings":state=="pending"?"Connected - uploads pending":"Waiting to retry",12,signal,438,70,422,25,true); Label(g,detail,9.75f,Secondary,438,100,422,textHeight-42); panelY=80+textHeight; }
        Label(g,"CURRENT ACTIVITY",9,Muted,424,panelY,452,22,true,false,"Bahnschrift");
        Label(g,state=="sleeping"?"Waiting for Elite Dangerous":state=="online"?"Watching for journal changes":state=="uploading"?"Uploading journal entries":state=="retry"||state=="pending"?(detail.IndexOf("heartbeat",StringComparison.OrdinalIgnoreCase)>=0?"Server heartbeat unavailable":"Unsent journals retry automatically"):state=="attention"?"Open Settings to resume uploads":"Establishing a connection",12,TextColor,424,panelY+26,452,30,false,false,"Segoe UI");
        Label(g,state=="sleeping"?"Auto-resumes when the game opens. Sync now runs once.":currentFile.Length>0?currentFile:state=="connecting"?"Checking your Field Atlas connection":"No journal uploaded this session",9.75f,Secondary,424,panelY+60,452,36,false,false,"Consolas");
        // Three stat columns 155 units apart, each topped by a rule with a short thicker accent at
        // its left end.
        float statsY=panelY+116; for(int i=0;i<3;i++){float x=424+i*155;Rule(g,x,statsY,138);using(Pen line=new Pen(Line,2)) g.DrawLine(line,x,statsY,x+14,statsY);}
        Label(g,"LAST UPLOAD",9,Muted,424,statsY+14,138,22,true,false,"Bahnschrift");Label(g,lastUpload.HasValue?lastUpload.Value.ToString("HH:mm:ss"):"-",16.5f,TextColor,424,statsY+39,138,30,false,false,"Bahnschrift");Label(g,lastUpload.HasValue?"this session":"Not yet",9,Muted,424,statsY+76,138,22);
        Label(g,"THIS SESSION",9,Muted,579,statsY+14,138,22,true,false,"Bahnschrift");Label(g,uploaded+(uploaded==1?" upload":" uploads"),16.5f,TextColor,579,statsY+39,138,30,false,false,"Bahnschrift");Label(g,"since "+started.ToString("HH:mm"),9,Muted,579,statsY+76,138,22);
        Label(g,"MENU SKIPPED",9,Muted,734,statsY+14,138,22,true,false,"Bahnschrift");Label(g,skipped+(skipped==1?" file":" files"),16.5f,TextColor,734,statsY+39,138,30,false,false,"Bahnschrift");Label(g,"no commander session",9,Muted,734,statsY+76,142,35);
        float activityY=statsY+126;Label(g,"RECENT ACTIVITY",9,Muted,424,activityY,452,22,true,false,"Bahnschrift");
        // The link follows the activity heading, which moves with the problem panel, so it is
        // placed again on every paint.
        activityLink.SetBounds(S(754), S((int)activityY), S(122), S(22)); activityLink.Visible = activity.Count > 0;
        // A problem panel leaves room for 3 rows, otherwise 7.
        int activityRows = Math.Min(activity.Count, problem ? 3 : 7);
        // Rows stop once y passes 558, staying above the bottom bar at 586. Each entry is split by
        // AddActivity's format: characters 0 to 7 are the time and the message starts at index 10.
        for(int i=0;i<activityRows;i++){float y=activityY+32+i*30; if(y>558)break; string entry=activity[i]; Label(g,entry.Substring(0,8),9.75f,Muted,424,y,66,24,false,false,"Consolas");using(SolidBrush dot=new SolidBrush(activityModes[i]=="skipped"?Muted:Signal(activityModes[i]))) g.FillEllipse(dot,493,y+6,5,5);Label(g,entry.Substring(10),9.75f,Secondary,506,y,370,24,false,false,"Segoe UI",false);}
    }
    /// <summary>
    /// Draws a glyph designed in a 24-unit box, scaled into the bounds. Save and Restore keep the
    /// caller's transform unchanged.
    /// </summary>
    static void DrawSleepingIcon(Graphics g, Color color, RectangleF bounds) {
        GraphicsState state = g.Save();
        try {
            g.TranslateTransform(bounds.X, bounds.Y);
            g.ScaleTransform(bounds.Width / 24f, bounds.Height / 24f);
            using (GraphicsPath path = new GraphicsPath(FillMode.Alternate)) {
                path.StartFigure(); path.AddBezier(13,16,13,16.5523f,12.5523f,17,12,17); path.AddBezier(12,17,11.4477f,17,11,16.5523f,11,16); path.AddBezier(11,16,11,15.4477f,11.4477f,15,12,15); path.AddBezier(12,15,12.5523f,15,13,15.4477f,13,16); path.CloseFigure();
                path.StartFigure(); path.AddBezier(20.9207f,1.40499f,21.1613f,1.58965f,21.2671f,1.90111f,21.1885f,2.19412f); path.AddLine(21.1885f,2.19412f,20.1931f,5.90926f); path.AddLine(20.1931f,5.90926f,22.0891f,4.81459f); path.AddBezier(22.0891f,4.81459f,22.4478f,4.60748f,22.9065f,4.73039f,23.1136f,5.0891f); path.AddBezier(23.1136f,5.0891f,23.3207f,5.44782f,23.1978f,5.90652f,22.8391f,6.11362f); path.AddLine(22.8391f,6.11362f,19.375f,8.11362f); path.AddBezier(19.375f,8.11362f,19.1123f,8.2653f,18.7841f,8.24379f,18.5434f,8.05912f); path.AddBezier(18.5434f,8.05912f,18.3028f,7.87445f,18.197f,7.563f,18.2756f,7.26999f); path.AddLine(18.2756f,7.26999f,19.271f,3.55485f); path.AddLine(19.271f,3.55485f,17.375f,4.64952f); path.AddBezier(17.375f,4.64952f,17.0163f,4.85663f,16.5576f,4.73372f,16.3505f,4.375f); path.AddBezier(16.3505f,4.375f,16.1434f,4.01628f,16.2663f,3.55759f,16.625f,3.35048f); path.AddLine(16.625f,3.35048f,20.0891f,1.35048f); path.AddBezier(20.0891f,1.35048f,20.3518f,1.19881f,20.68f,1.22032f,20.9207f,1.40499f); path.CloseFigure();
                path.StartFigure(); path.AddBezier(12,2.75f,6.89137f,2.75f,2.75f,6.89137f,2.75f,12); path.AddBezier(2.75f,12,2.75f,17.1086f,6.89137f,21.25f,12,21.25f); path.AddBezier(12,21.25f,17.1086f,21.25f,21.25f,17.1086f,21.25f,12); path.AddBezier(21.25f,12,21.25f,11.5858f,21.5858f,11.25f,22,11.25f); path.AddBezier(22,11.25f,22.4142f,11.25f,22.75f,11.5858f,22.75f,12); path.AddBezier(22.75f,12,22.75f,17.9371f,17.9371f,22.75f,12,22.75f); path.AddBezier(12,22.75f,6.06294f,22.75f,1.25f,17.9371f,1.25f,12); path.AddBezier(1.25f,12,1.25f,6.06294f,6.06294f,1.25f,12,1.25f); path.AddBezier(12,1.25f,12.4142f,1.25f,12.75f,1.58579f,12.75f,2); path.AddBezier(12.75f,2,12.75f,2.41422f,12.4142f,2.75f,12,2.75f); path.CloseFigure();
                path.StartFigure(); path.AddBezier(13.3983f,5.125f,13.6054f,4.76628f,14.0641f,4.64338f,14.4229f,4.85048f); path.AddLine(14.4229f,4.85048f,16.1549f,5.85048f); path.AddBezier(16.1549f,5.85048f,16.4176f,6.00216f,16.5631f,6.29715f,16.5235f,6.5979f); path.AddBezier(16.5235f,6.5979f,16.4839f,6.89865f,16.267f,7.14594f,15.974f,7.22445f); path.AddLine(15.974f,7.22445f,14.9909f,7.48786f); path.AddLine(14.9909f,7.48786f,15.1549f,7.58253f); path.AddBezier(15.1549f,7.58253f,15.5136f,7.78964f,15.6365f,8.24833f,15.4294f,8.60705f); path.AddBezier(15.4294f,8.60705f,15.2223f,8.96577f,14.7636f,9.08868f,14.4049f,8.88157f); path.AddLine(14.4049f,8.88157f,12.6729f,7.88157f); path.AddBezier(12.6729f,7.88157f,12.4101f,7.7299f,12.2647f,7.43491f,12.3043f,7.13416f); path.AddBezier(12.3043f,7.13416f,12.3439f,6.83341f,12.5607f,6.58612f,12.8537f,6.50761f); path.AddLine(12.8537f,6.50761f,13.8368f,6.24419f); path.AddLine(13.8368f,6.24419f,13.6729f,6.14952f); path.AddBezier(13.6729f,6.14952f,13.3141f,5.94242f,13.1912f,5.48372f,13.3983f,5.125f); path.CloseFigure();
                path.StartFigure(); path.AddBezier(5.99846f,10.4424f,6.30644f,10.1654f,6.78064f,10.1905f,7.05764f,10.4985f); path.AddBezier(7.05764f,10.4985f,7.52249f,11.0153f,8.02255f,11.25f,8.5f,11.25f); path.AddBezier(8.5f,11.25f,8.97745f,11.25f,9.47751f,11.0153f,9.94236f,10.4985f); path.AddBezier(9.94236f,10.4985f,10.2194f,10.1905f,10.6936f,10.1654f,11.0015f,10.4424f); path.AddBezier(11.0015f,10.4424f,11.3095f,10.7194f,11.3346f,11.1936f,11.0576f,11.5015f); path.AddBezier(11.0576f,11.5015f,10.3887f,12.2453f,9.50979f,12.75f,8.5f,12.75f); path.AddBezier(8.5f,12.75f,7.49021f,12.75f,6.61134f,12.2453f,5.94236f,11.5015f); path.AddBezier(5.94236f,11.5015f,5.66537f,11.1936f,5.69049f,10.7194f,5.99846f,10.4424f); path.CloseFigure();
                path.StartFigure(); path.AddBezier(12.9985f,10.4424f,13.3064f,10.1654f,13.7806f,10.1905f,14.0576f,10.4985f); path.AddBezier(14.0576f,10.4985f,14.5225f,11.0153f,15.0225f,11.25f,15.5f,11.25f); path.AddBezier(15.5f,11.25f,15.9775f,11.25f,16.4775f,11.0153f,16.9424f,10.4985f); path.AddBezier(16.9424f,10.4985f,17.2194f,10.1905f,17.6936f,10.1654f,18.0015f,10.4424f); path.AddBezier(18.0015f,10.4424f,18.3095f,10.7194f,18.3346f,11.1936f,18.0576f,11.5015f); path.AddBezier(18.0576f,11.5015f,17.3887f,12.2453f,16.5098f,12.75f,15.5f,12.75f); path.AddBezier(15.5f,12.75f,14.4902f,12.75f,13.6113f,12.2453f,12.9424f,11.5015f); path.AddBezier(12.9424f,11.5015f,12.6654f,11.1936f,12.6905f,10.7194f,12.9985f,10.4424f); path.CloseFigure();
                using (SolidBrush brush = new SolidBrush(color)) g.FillPath(brush, path);
            }
        } finally { g.Restore(state); }
    }
    /// <summary>
    /// Draws one stage of the connection glyph rotated about its centre. Stages 0 and 3 include the
    /// centre ring. Stages 1 and 4 draw four dashed curves, stage 2 draws four solid curves, and
    /// stage 3 mixes solid and dashed ones; any other stage draws only what these cases cover.
    /// </summary>
    static void DrawConnectionIcon(Graphics g, Color color, RectangleF bounds, int stage, float angle) {
        GraphicsState state = g.Save();
        try {
            // The transform order matters: move to the centre, rotate, scale to the 24-unit
            // design, then shift by -12 so the design's centre sits on the pivot.
            g.TranslateTransform(bounds.X + bounds.Width / 2, bounds.Y + bounds.Height / 2);
            g.RotateTransform(angle);
            g.ScaleTransform(bounds.Width / 24f, bounds.Height / 24f);
            g.TranslateTransform(-12, -12);
            using (Pen pen = new Pen(color, 1.5f)) {
                pen.StartCap = pen.EndCap = LineCap.Round; pen.DashCap = DashCap.Round;
                if (stage == 0 || stage == 3) g.DrawEllipse(pen, 10, 10, 4, 4);
                switch (stage) {
                    case 1:
                        pen.DashStyle = DashStyle.Custom; pen.DashPattern = new[] { 1.3333334f, 1.3333334f };
                        g.DrawBezier(pen, 10.1421f, 10.3628f, 13.6878f, 6.81707f, 21.9139f, 15.6105f, 16.5244f, 21f);
                        pen.DashStyle = DashStyle.Custom; pen.DashPattern = new[] { 1.3333334f, 1.3333334f };
                        g.DrawBezier(pen, 13.8579f, 13.6372f, 10.3122f, 17.1829f, 2.08609f, 8.38952f, 7.4756f, 3.00001f);
                        pen.DashStyle = DashStyle.Custom; pen.DashPattern = new[] { 1.3333334f, 1.3333334f };
                        g.DrawBezier(pen, 10.3628f, 13.8579f, 6.81707f, 10.3122f, 15.6105f, 2.08609f, 21f, 7.4756f);
                        pen.DashStyle = DashStyle.Custom; pen.DashPattern = new[] { 1.3333334f, 1.3333334f };
                        g.DrawBezier(pen, 13.6372f, 10.1421f, 17.1829f, 13.6878f, 8.38952f, 21.9139f, 3.00002f, 16.5244f);
                        break;
                    case 2:
                        pen.DashStyle = DashStyle.Solid;
                        g.DrawBezier(pen, 12f, 10f, 17f, 10f, 16.6f, 22f, 9f, 22f);
                        pen.DashStyle = DashStyle.Solid;
                        g.DrawBezier(pen, 12.3115f, 14f, 7.31152f, 14f, 7.71152f, 2f, 15.3115f, 2f);
                        pen.DashStyle = DashStyle.Solid;
                        g.DrawBezier(pen, 10f, 12.3115f, 10f, 7.31152f, 22f, 7.71152f, 22f, 15.3115f);
                        pen.DashStyle = DashStyle.Solid;
                        g.DrawBezier(pen, 14f, 12f, 14f, 17f, 2f, 16.6f, 2f, 9f);
                        break;
                    case 4:
                        pen.DashStyle = DashStyle.Custom; pen.DashPattern = new[] { 1.3333334f, 1.3333334f };
                        g.DrawBezier(pen, 10.6316f, 10.6961f, 14.1671f, 7.16053f, 22.3695f, 15.9287f, 16.9955f, 21.3027f);
                        g.DrawBezier(pen, 13.6799f, 13.3039f, 10.1444f, 16.8395f, 1.94198f, 8.07135f, 7.31599f, 2.69734f);
                        g.DrawBezier(pen, 10.8513f, 13.5242f, 7.3158f, 9.98865f, 16.0839f, 1.78622f, 21.4579f, 7.16023f);
                        g.DrawBezier(pen, 13.4602f, 10.4758f, 16.9957f, 14.0113f, 8.2276f, 22.2138f, 2.85359f, 16.8398f);
                        break;
                    case 3:
                        pen.DashStyle = DashStyle.Solid;
                        g.DrawBezier(pen, 12f, 10f, 17f, 10f, 16.6f, 22f, 9f, 22f);
                        pen.DashStyle = DashStyle.Solid;
                        g.DrawBezier(pen, 12.3115f, 14f, 7.31152f, 14f, 7.71152f, 2f, 15.3115f, 2f);
                        pen.DashStyle = DashStyle.Custom; pen.DashPattern = new[] { 1.3333334f, 1.3333334f };
                        g.DrawBezier(pen, 10.6316f, 10.6961f, 14.1671f, 7.16053f, 22.3695f, 15.9287f, 16.9955f, 21.3027f);
                        pen.DashStyle = DashStyle.Custom; pen.DashPattern = new[] { 1.3333334f, 1.3333334f };
                        g.DrawBezier(pen, 13.6799f, 13.3039f, 10.1444f, 16.8395f, 1.94198f, 8.07135f, 7.31599f, 2.69734f);
                        pen.DashStyle = DashStyle.Custom; pen.DashPattern = new[] { 1.3333334f, 1.3333334f };
                        g.DrawBezier(pen, 10.8513f, 13.5242f, 7.3158f, 9.98865f, 16.0839f, 1.78622f, 21.4579f, 7.16023f);
                        pen.DashStyle = DashStyle.Custom; pen.DashPattern = new[] { 1.3333334f, 1.3333334f };
                        g.DrawBezier(pen, 13.4602f, 10.4758f, 16.9957f, 14.0113f, 8.2276f, 22.2138f, 2.85359f, 16.8398f);
                        pen.DashStyle = DashStyle.Solid;
                        g.DrawBezier(pen, 10f, 12.3115f, 10f, 7.31152f, 22f, 7.71152f, 22f, 15.3115f);
                        pen.DashStyle = DashStyle.Solid;
                        g.DrawBezier(pen, 14f, 12f, 14f, 17f, 2f, 16.6f, 2f, 9f);
                        break;
                }
            }
        } finally { g.Restore(state); }
    }
    /// <summary>
    /// Draws the 24-unit glyph for uploading, attention or retry; any other mode draws nothing
    /// inside the saved state.
    /// </summary>
    static void DrawStatusIcon(Graphics g, Color color, RectangleF bounds, string mode) {
        GraphicsState state = g.Save();
        try {
            g.TranslateTransform(bounds.X, bounds.Y); g.ScaleTransform(bounds.Width / 24f, bounds.Height / 24f);
            using (Pen pen = new Pen(color, 1.5f)) {
                pen.StartCap = pen.EndCap = LineCap.Round; pen.LineJoin = LineJoin.Round;
                switch (mode) {
                    case "uploading":
                        using (GraphicsPath path = new GraphicsPath()) { path.StartFigure(); path.AddLine(13f,11f,22f,2f); path.StartFigure(); path.AddLine(22f,2f,16.6562f,2f); path.StartFigure(); path.AddLine(22f,2f,22f,7.34375f); g.DrawPath(pen,path); }
                        using (GraphicsPath path = new GraphicsPath()) { path.StartFigure(); path.AddBezier(12,2,6.47715f,2,2,6.47715f,2,12); path.AddBezier(2,12,2,17.5228f,6.47715f,22,12,22); path.AddBezier(12,22,17.5228f,22,22,17.5228f,22,12); g.DrawPath(pen,path); }
                        break;
                    case "attention":
                        using (GraphicsPath path = new GraphicsPath()) { path.StartFigure(); path.AddLine(8f,13f,16f,13f); path.StartFigure(); path.AddLine(8f,13f,8f,18f); path.AddBezier(8f,18f,8f,19.8856f,8f,20.8284f,8.58579f,21.4142f); path.AddBezier(8.58579f,21.4142f,9.17157f,22f,10.1144f,22f,12f,22f); path.AddBezier(12f,22f,13.8856f,22f,14.8284f,22f,15.4142f,21.4142f); path.AddBezier(15.4142f,21.4142f,16f,20.8284f,16f,19.8856f,16f,18f); path.AddLine(16f,18f,16f,13f); path.StartFigure(); path.AddBezier(8f,13f,5.2421f,12.3871f,3.06717f,10.2687f,2.38197f,7.52787f); path.AddLine(2.38197f,7.52787f,2f,6f); path.StartFigure(); path.AddBezier(16f,13f,17.7107f,13f,19.1506f,14.2804f,19.3505f,15.9795f); path.AddLine(19.3505f,15.9795f,20f,21.5f); g.DrawPath(pen,path); }
                        g.DrawEllipse(pen,8f,2f,8f,8f);
                        break;
                    case "retry":
                        g.DrawEllipse(pen,2f,7f,15f,15f); using (GraphicsPath path = new GraphicsPath()) { path.StartFigure(); path.AddLine(17f,7f,15f,9f); g.DrawPath(pen,path); }
                        using (GraphicsPath path = new GraphicsPath()) { path.StartFigure(); path.AddBezier(17.9811f,2.35316f,18.1668f,1.88228f,18.8332f,1.88228f,19.0189f,2.35316f); path.AddLine(19.0189f,2.35316f,19.6733f,4.01242f); path.AddBezier(19.6733f,4.01242f,19.73f,4.15618f,19.8438f,4.26998f,19.9876f,4.32668f); path.AddLine(19.9876f,4.32668f,21.6468f,4.98108f); path.AddBezier(21.6468f,4.98108f,22.1177f,5.16679f,22.1177f,5.83321f,21.6468f,6.01892f); path.AddLine(21.6468f,6.01892f,19.9876f,6.67332f); path.AddBezier(19.9876f,6.67332f,19.8438f,6.73002f,19.73f,6.84382f,19.6733f,6.98758f); path.AddLine(19.6733f,6.98758f,19.0189f,8.64684f); path.AddBezier(19.0189f,8.64684f,18.8332f,9.11772f,18.1668f,9.11772f,17.9811f,8.64684f); path.AddLine(17.9811f,8.64684f,17.3267f,6.98758f); path.AddBezier(17.3267f,6.98758f,17.27f,6.84382f,17.1562f,6.73002f,17.0124f,6.67332f); path.AddLine(17.0124f,6.67332f,15.3532f,6.01892f); path.AddBezier(15.3532f,6.01892f,14.8823f,5.83321f,14.8823f,5.16679f,15.3532f,4.98108f); path.AddLine(15.3532f,4.98108f,17.0124f,4.32668f); path.AddBezier(17.0124f,4.32668f,17.1562f,4.26998f,17.27f,4.15618f,17.3267f,4.01242f); path.AddLine(17.3267f,4.01242f,17.9811f,2.35316f); path.CloseFigure(); g.DrawPath(pen,path); }
                        break;
                }
            }
        } finally { g.Restore(state); }
    }
    /// <summary>
    /// Clamps to the range 0 to 1 and applies the curve x²(3 − 2x); 0.25 gives 0.0625 × 2.5 =
    /// 0.15625, and 0.5 gives 0.5.
    /// </summary>
    static float Ease(double value) { float x = (float)Math.Max(0, Math.Min(1, value)); return x*x*(3 - 2*x); }
    /// <summary>
    /// With UI effects off the blend is static. While connecting, first stays at 1 for 0.9 s and
    /// then fades out over 0.7 s. After reaching online from connecting, complete rises over 0.8 s
    /// while first decays from connectedFromFirst; at 0.4 s, complete = 0.5 and first =
    /// connectedFromFirst × 0.5.
    /// </summary>
    void ConnectionVisual(out float first, out float complete) {
        if (!SystemInformation.UIEffectsEnabled) { first = state == "connecting" ? 1f : 0f; complete = state == "online" ? 1f : 0f; return; }
        double elapsed = clock.Elapsed.TotalSeconds - stateStarted;
        complete = state == "online" ? (finishConnection ? Ease(elapsed / .8) : 1f) : 0f;
        first = state == "connecting" ? 1 - Ease((elapsed - .9) / .7) : connectedFromFirst * (1 - complete);
    }
    /// <summary>
    /// Stage 0 is always drawn. Stage 1, turned a further 45 degrees, fades with first, stage 2
    /// fades in as first falls, and stage 4 fades in with complete.
    /// </summary>
    static void DrawConnectionBlend(Graphics g, Color color, RectangleF bounds, float first, float complete, float angle) {
        DrawConnectionIcon(g, color, bounds, 0, angle);
        if (first > 0) DrawConnectionIcon(g, Color.FromArgb((int)(255 * first), color), bounds, 1, angle + 45);
        if (first < 1) DrawConnectionIcon(g, Color.FromArgb((int)(255 * (1 - first)), color), bounds, 2, angle);
        if (complete > 0) DrawConnectionIcon(g, Color.FromArgb((int)(255 * complete), color), bounds, 4, angle);
    }

    /// <summary>
    /// The hub is centred at 200, 240 in design units. With UI effects off, t stays at 0, so every
    /// rotating or pulsing element is drawn still.
    /// </summary>
    void DrawHub(Graphics g,Color signal) {
        float first, complete; ConnectionVisual(out first, out complete);
        float cx=200,cy=240; double t=SystemInformation.UIEffectsEnabled?clock.Elapsed.TotalSeconds:0;
        bool still=state=="sleeping"||state=="retry"||state=="attention"||state=="stopping";
        // The soft glow is a radial gradient from the state colour at low alpha to the form
        // background.
        using (GraphicsPath aura=new GraphicsPath()){aura.AddEllipse(cx-148,cy-148,296,296);using(PathGradientBrush brush=new PathGradientBrush(aura)){brush.CenterColor=Color.FromArgb(16,signal);brush.SurroundColors=new[]{BackColor};g.FillPath(brush,aura);}}
        // 72 ticks, one every 5 degrees; every sixth tick, every 30 degrees, starts at radius 151
        // instead of 156, so it is longer.
        using(Pen pen=new Pen(Line)){g.DrawEllipse(pen,cx-148,cy-148,296,296);g.DrawEllipse(pen,cx-108,cy-108,216,216);for(int i=0;i<72;i++){double a=i*Math.PI/36;float o=(i%6==0)?151:156;g.DrawLine(pen,cx+(float)Math.Sin(a)*o,cy+(float)Math.Cos(a)*o,cx+(float)Math.Sin(a)*164,cy+(float)Math.Cos(a)*164);}}
        // The pulse repeats every 1.6 s when uploading, 3.6 s when online or connecting, and 2.4 s
        // otherwise. It grows from radius 86 to 129 while its alpha falls from 65 to 0.
        if(!still){double periodNow=state=="uploading"?1.6:(state=="online"||state=="connecting")?3.6:2.4;float pulse=(float)((t%periodNow)/periodNow);float pulseRadius=86+pulse*43;using(Pen wave=new Pen(Color.FromArgb((int)(65*(1-pulse)),signal),1.5f)) g.DrawEllipse(wave,cx-pulseRadius,cy-pulseRadius,pulseRadius*2,pulseRadius*2);}
        // Retry draws a dotted ring, and the other still states draw a solid one. Connecting and
        // online draw three 65-degree arcs turning at 30 degrees a second, where the two extra
        // arcs fade in with complete. Uploading draws nine 25-degree arcs at 45 degrees a second;
        // other states draw three 65-degree arcs at 12 degrees a second.
        using(Pen ring=new Pen(signal,3)){ring.StartCap=ring.EndCap=LineCap.Round;if(state=="retry"){ring.DashStyle=DashStyle.Dot;g.DrawEllipse(ring,cx-132,cy-132,264,264);}else if(state=="sleeping"||state=="attention"||state=="stopping"){g.DrawEllipse(ring,cx-132,cy-132,264,264);}else if(state=="connecting"||state=="online"){for(int i=0;i<3;i++){ring.Color=Color.FromArgb(i==0?255:(int)(255*complete),signal);g.DrawArc(ring,cx-132,cy-132,264,264,(float)(t*30)+i*120,65);}}else{int count=state=="uploading"?9:3;float speed=state=="uploading"?45:12;for(int i=0;i<count;i++)g.DrawArc(ring,cx-132,cy-132,264,264,(float)(t*speed)+i*360f/count,count==9?25:(count==1?80:65));}}
        using(GraphicsPath core=new GraphicsPath()){core.AddEllipse(cx-78,cy-78,156,156);using(PathGradientBrush brush=new PathGradientBrush(core)){brush.CenterColor=ColorTranslator.FromHtml("#18243A");brush.SurroundColors=new[]{ColorTranslator.FromHtml("#0C1320")};g.FillPath(brush,core);}using(Pen ring=new Pen(Color.FromArgb(110,signal)))g.DrawEllipse(ring,cx-78,cy-78,156,156);}
        // The sleeping, status and connection glyphs cover their own states; everything else,
        // including pending and stopping, gets three stacked chevrons whose alpha decreases
        // downwards.
        if(state=="sleeping"){DrawSleepingIcon(g,signal,new RectangleF(cx-42,cy-42,84,84));}
        else if(state=="attention"||state=="retry"||state=="uploading"){DrawStatusIcon(g,signal,new RectangleF(cx-42,cy-42,84,84),state);}
        else if(state=="connecting"||state=="online"){DrawConnectionBlend(g,signal,new RectangleF(cx-42,cy-42,84,84),first,complete,(float)((t*30)%360));}
        else{for(int i=0;i<3;i++){using(Pen p=new Pen(Color.FromArgb(240-i*65,signal),3)){p.LineJoin=LineJoin.Round;float y=cy-12+i*10;g.DrawLines(p,new[]{new PointF(cx-17,y+8),new PointF(cx,y-3),new PointF(cx+17,y+8)});}}}
        // While uploading, three short strokes a third of a cycle apart rise above the core over
        // 1.2 s, fading as they climb.
        if(state=="uploading")for(int i=0;i<3;i++){float y=(float)((t/1.2+i/3.0)%1);using(Pen arrow=new Pen(Color.FromArgb((int)(150*(1-y)),signal),2))g.DrawLine(arrow,cx,cy-88-y*36,cx,cy-94-y*36);}
    }
    protected override void Dispose(bool disposing) {
        // The tray icon is hidden before it is disposed. Status is replaced with a no-op so a
        // worker that is still running no longer posts to this disposed form.
        if (disposing) { if (overlays != null) overlays.Dispose(); timer.Dispose(); lifecycle.Dispose(); simpleMenu.Dispose(); tray.Visible = false; tray.Dispose(); menu.Dispose(); tips.Dispose(); foreach (Icon icon in icons.Values) icon.Dispose(); FieldAtlasUploader.Status = (mode, message) => {}; }
        base.Dispose(disposing);
    }
}
