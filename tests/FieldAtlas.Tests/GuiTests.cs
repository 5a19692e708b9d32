/*
 * Drives the real WinForms hub, dialogs and overlays inside the test process. It uses a local
 * TestServer for the Field Atlas API, child processes for second launches, and the registry for
 * startup entries. The static helpers share one approach: OnUi runs a body on an STA thread, Until
 * and WaitForm poll with timeouts, and Answer deals with a modal dialog from a helper thread.
 * GameClosed, Opener and OwnContinuations pin the game probe, the browser opener and Mono's
 * continuation thread. Tests reset shared statics such as SoloDesktop first, because a value left
 * by one test would change the next one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// Status hub (U3, U5, U6, U8) and explorer overlays (U9), run in this process under Xvfb.
public class GuiTests
{
    /// <summary>
    /// The bearer key given to every hub these tests start; it is internal so other test classes
    /// can reuse it.
    /// </summary>
    internal const string Key = "fa_journal_abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQ";
    /// <summary>
    /// The per-user Run key, whose values Windows starts at sign-in.
    /// </summary>
    const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>Runs the action on its own STA thread, as the program's UI thread, and rethrows.</summary>
    internal static void OnUi(Action action)
    {
        // Captures the failure so it can be rethrown on the calling thread, where xUnit can see
        // it.
        Exception failure = null;
        var thread = new Thread(() => { try { action(); } catch (Exception e) { failure = e; } });
        // WinForms forms and dialogs need a single-threaded apartment.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // Gives the body up to two minutes before the test fails.
        Assert.True(thread.Join(120000), "UI thread did not finish");
        if (failure != null) throw new Exception("UI thread failed", failure);
    }

    /// <summary>
    /// Depth-first, children before later siblings; returns the first control of type T that
    /// matches, or null when none does.
    /// </summary>
    internal static T Find<T>(Control root, Func<T, bool> match) where T : Control
    {
        foreach (Control child in root.Controls)
        {
            if (child is T && match((T)child)) return (T)child;
            var inner = Find(child, match);
            if (inner != null) return inner;
        }
        return null;
    }

    /// <summary>
    /// Polls every 100 ms and throws TimeoutException after ms, which is 30 seconds by default.
    /// </summary>
    internal static void Until(Func<bool> condition, string what, int ms = 30000)
    {
        var limit = DateTime.UtcNow.AddMilliseconds(ms);
        while (!condition())
        {
            if (DateTime.UtcNow > limit) throw new TimeoutException("Timed out waiting for " + what);
            Thread.Sleep(100);
        }
    }

    /// <summary>The first open form (of any thread) that matches, waiting for it to appear.</summary>
    internal static T WaitForm<T>(Func<T, bool> match, string what) where T : Form
    {
        T found = null;
        Until(() =>
        {
            // Application.OpenForms can change on another thread during enumeration and throw;
            // that poll is simply retried. Only forms with a handle are taken, so Invoke works on
            // the result.
            try { found = Application.OpenForms.Cast<Form>().OfType<T>().FirstOrDefault(f => f.IsHandleCreated && match(f)); }
            catch (InvalidOperationException) { }
            return found != null;
        }, what);
        return found;
    }

    /// <summary>
    /// Runs read on the control's own thread and casts its result.
    /// </summary>
    internal static T On<T>(Control control, Func<T> read) { return (T)control.Invoke(read); }

    /// <summary>
    /// For a dialog the UI thread is about to show modally: a helper thread waits for it, acts on
    /// it on the UI thread, and closes it if the action left it open. The returned function waits
    /// for the helper and gives its failure, if any.
    /// </summary>
    internal static Func<Exception> Answer<T>(Func<T, bool> match, Action<T> act) where T : Form
    {
        Exception failure = null;
        var helper = new Thread(() =>
        {
            try
            {
                // Waits for the dialog by polling, so it can be called before the UI thread shows
                // it.
                var form = WaitForm(match, typeof(T).Name);
                // act runs on the dialog's thread. Closing goes through BeginInvoke so the helper
                // does not block, and errors from a form that is already gone are ignored.
                try { form.Invoke((Action)(() => act(form))); }
                finally { try { form.BeginInvoke((Action)(() => { if (form.Visible) form.Close(); })); } catch { } }
            }
            catch (Exception e) { failure = e; }
        }) { IsBackground = true };
        helper.Start();
        // Waits up to a minute for the helper; null means the dialog was found and act did not
        // throw.
        return () => { helper.Join(60000); return failure; };
    }

    static void ClickItem(UploaderHub hub, string menuField, string text)
    {
        // The context menu is a private field, so it is read by name.
        var menu = (ContextMenuStrip)typeof(UploaderHub).GetField(menuField, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(hub);
        // Single fails the test unless exactly one item has that text.
        menu.Items.Cast<ToolStripItem>().Single(i => i.Text == text).PerformClick();
    }

    /// <summary>The game counts as closed, whatever else runs on this machine.</summary>
    internal static void GameClosed()
    {
        // Whatever processes are running, the probe reports no game.
        GameActivity.Probe = () => false;
        // The private checkedAt is set to the earliest possible time, so the stored check counts
        // as old and the new probe is asked next.
        typeof(GameActivity).GetField("checkedAt", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, DateTime.MinValue);
    }

    /// <summary>
    /// A folder for PATH holding an xdg-open, the opener the program starts under Mono, that
    /// records the page it is asked to open instead of opening a browser.
    /// </summary>
    internal static string Opener(string folder, string record)
    {
        var opener = Path.Combine(Directory.CreateDirectory(folder).FullName, "xdg-open");
        // The script writes its first argument into the record file.
        File.WriteAllText(opener, "#!/bin/sh\necho \"$1\" > '" + record + "'\n");
        // Makes the script executable and waits, so it is ready before a test starts anything that
        // opens a page.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("chmod", "755 \"" + opener + "\"") { UseShellExecute = false }).WaitForExit();
        return folder;
    }

    /// <summary>
    /// Mono's WinForms runs every await continuation on one control's thread, the first thread
    /// that used WinForms in the process; the thread of a test's message loop takes that role, as
    /// the program's only UI thread does.
    /// </summary>
    internal static void OwnContinuations()
    {
        // Creating the control here gives it a handle on the calling thread, which is the thread
        // continuations will use.
        var control = new Control();
        control.CreateControl();
        var installed = WindowsFormsSynchronizationContext.AutoInstall; // runs the class's own setup first
        // The private field is replaced only after that setup, so the setup cannot overwrite it.
        typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, control);
    }

    /// <summary>
    /// Clears every static Solo value these tests set, so no hub sees another test's settings or
    /// server.
    /// </summary>
    internal static void ResetSolo() { SoloDesktop.Current = null; SoloDesktop.Origin = SoloDesktop.Token = SoloDesktop.DataRoot = null; }

    static TestServer.Response Atlas(TestServer.Request r)
    {
        // An empty services object gives every ThirdPartySync worker a blank Preference.
        if (r.Query.Contains("action=third-party")) return TestServer.Reply(200, "{\"ok\":true,\"services\":{}}");
        // Automatic updates are off, so no update is staged while a hub runs.
        if (r.Query.Contains("action=auto-update")) return TestServer.Reply(200, "{\"ok\":true,\"autoUpdateEnabled\":false,\"updateConsentVersion\":\"2026-10-30-solo\"}");
        // A plain journal-upload request gets the account and server version the hub shows.
        if (r.Path == "/api/journal-upload") return TestServer.Reply(200, "{\"ok\":true,\"serverVersion\":\"9.9\",\"account\":{\"username\":\"cmdr-test\"}}");
        return TestServer.Reply(200, "{\"ok\":true}");
    }

    [Fact]
    public void HubStartsInTheTrayShowsWorkerStatusRevealsOnSecondLaunchSyncsNowHidesAndExits()
    {
        ResetSolo();
        GameClosed();
        using (var dir = new TempDir())
        using (var server = new TestServer(Atlas))
        {
            // One session with a Commander line, the file the Sync now pass must upload.
            var journal = dir.Write("journals/Journal.2026-01-01T000000.01.log", "{\"event\":\"Fileheader\",\"part\":1}\n{\"event\":\"Commander\",\"Name\":\"Test\"}\n");
            // Where Solo keeps its hub's settings under SOLO_DATA_DIR.
            var settings = Directory.CreateDirectory(dir["solo/uploader"]).FullName + "/settings.json";
            new UploaderSettings { Url = server.Url, ApiKey = Key, JournalPath = dir["journals"] }.Save(settings);
            var args = new[] { "--tray", "--settings", settings, "--state-dir", dir["state"] };
            int exit = -1;
            // OwnContinuations must run before Launch, so the hub's thread is the one that takes
            // continuations.
            var ui = new Thread(() => { OwnContinuations(); exit = UploaderHub.Launch(args); }) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            UploaderHub hub = null;
            try
            {
                hub = WaitForm<UploaderHub>(h => true, "the hub");
                // The tray icon is private; its text carries the upload count.
                var tray = (NotifyIcon)typeof(UploaderHub).GetField("tray", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(hub);
                // With the game closed the worker only sends a heartbeat, and the hub, still in the tray, shows it.
                Until(() => On(hub, () => hub.AccessibleDescription ?? "").StartsWith("sleeping:"), "the sleeping status");
                Assert.False(On(hub, () => hub.Visible));
                // The first plain upload request carries the client state header, and its value
                // must be sleeping.
                Assert.Equal("sleeping", server.Requests.First(r => r.Path == "/api/journal-upload" && r.Query == "").Headers["X-Field-Atlas-Client-State"]);
                // No file upload happened while the game counted as closed.
                Assert.DoesNotContain(server.Requests, r => r.Method == "POST" && r.Query.Contains("filename"));
                // A second launch with the same settings only signals the first one, which shows itself.
                Assert.Equal(0, TestProgram.Run("Field-Atlas-Uploader.exe", string.Join(" ", args.Select(a => "\"" + a + "\""))).ExitCode);
                Until(() => On(hub, () => hub.Visible), "the hub to be revealed");

                // PerformClick runs on the hub's thread through Invoke, as a real click would.
                hub.Invoke((Action)(() => Find<Button>(hub, b => b.Text == "Sync now").PerformClick()));
                // Sync now runs one manual pass although the game is closed, and the hub counts the upload.
                Until(() => On(hub, () => tray.Text).EndsWith(" - 1 uploaded"), "the upload count");
                // The upload names the journal file in its query.
                Assert.Contains(server.Requests, r => r.Method == "POST" && r.Query == "?filename=" + Path.GetFileName(journal));

                hub.Invoke((Action)(() => Find<Button>(hub, b => b.Text == "Hide to tray").PerformClick()));
                Until(() => !On(hub, () => hub.Visible), "the hub to hide");
                // A second Solo launch with that data root reveals it too, while this process holds Solo's instance lock.
                bool first = true;
                // first comes back true when this process took the lock, so the Solo launch below
                // finds it held.
                using (SoloDesktop.Hold(@"Local\FieldAtlasSolo.DesktopPreview", ref first))
                {
                    Assert.True(first);
                    // HOME and SOLO_DATA_DIR point into the temp folder, and PATH puts the
                    // recording opener first so no browser opens.
                    var env = new Dictionary<string, string> { { "HOME", dir.Path }, { "SOLO_DATA_DIR", dir["solo"] },
                        { "PATH", Opener(dir["opener"], dir["opened.txt"]) + ":" + Environment.GetEnvironmentVariable("PATH") } };
                    Assert.Equal(0, TestProgram.Run("Field-Atlas-Solo.exe", "--desktop-preview", env: env).ExitCode);
                }
                Until(() => On(hub, () => hub.Visible), "Solo to reveal the hub");
                // Exiting from the menu ends Launch, and the test then expects exit code 0.
                hub.Invoke((Action)(() => ClickItem(hub, "menu", "Exit Field Atlas Solo")));
                Assert.True(ui.Join(30000), "the hub did not exit");
                Assert.Equal(0, exit);
            }
            finally
            {
                // Cleanup that also runs when an assertion failed, so no hub or worker is left
                // running for later tests.
                FieldAtlasUploader.RequestStop();
                // Tries the same Exit item again only when the hub is still up; a hub that is
                // already gone is ignored.
                if (ui.IsAlive && hub != null) try { hub.BeginInvoke((Action)(() => ClickItem(hub, "menu", "Exit Field Atlas Solo"))); } catch { }
                ui.Join(30000);
            }
        }
    }

    [Fact]
    public void AnotherUploaderProcessStopsOnlySolosHub()
    {
        ResetSolo();
        GameClosed();
        using (var dir = new TempDir())
        using (var server = new TestServer(Atlas))
        {
            // With no journal folder the hub's worker has already stopped when the other uploader is seen.
            foreach (var name in new[] { "mine", "other" })
                new UploaderSettings { Url = server.Url, ApiKey = Key, JournalPath = dir["journals"] }.Save(dir[name + ".json"]);
            // The other uploader: a standalone hub of its own settings, started as users start it.
            var other = TestProgram.Start("Field-Atlas-Uploader.exe", "--tray --settings \"" + dir["other.json"] + "\" --state-dir \"" + dir["other"] + "\"");
            // Application.Run returns when the hub closes, and the using then disposes it.
            var ui = new Thread(() =>
            {
                OwnContinuations();
                // The hub is built from these arguments on the UI thread itself, with no Solo
                // settings set yet.
                using (var hub = new UploaderHub(new[] { "--tray", "--settings", dir["mine.json"], "--state-dir", dir["mine"] }, null)) Application.Run(hub);
            }) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            try
            {
                // The UI thread starts only once the other uploader can be seen.
                Until(SoloDesktop.UploaderConflict, "the other uploader");
                ui.Start();
                var hub = WaitForm<UploaderHub>(h => true, "the hub");
                // The standalone hub keeps running beside it, through several lifecycle ticks.
                Thread.Sleep(1500);
                // The private quitting flag shows the hub has not begun to shut down.
                Assert.False((bool)typeof(UploaderHub).GetField("quitting", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(hub));
                // Solo's hub quits and says why.
                var told = Answer<Form>(f => f.Text == "Field Atlas clients cannot run together", f => { });
                // Setting Solo's settings turns this hub into Solo's hub, which must then give
                // way.
                SoloDesktop.Current = new SoloDesktop.Config();
                // Null means the conflict dialog appeared and was closed.
                Assert.Null(told());
                Assert.True(ui.Join(30000), "Solo's hub did not quit");
            }
            finally
            {
                ResetSolo();
                FieldAtlasUploader.RequestStop();
                // Kill throws when the process has already exited, so any error is ignored.
                try { other.Kill(); } catch { }
                other.Dispose();
            }
        }
    }

    [Fact]
    public void ViewToggleKeepsSimpleViewForTheNextHub()
    {
        ResetSolo();
        using (var dir = new TempDir())
            OnUi(() =>
            {
                var args = new[] { "--settings", dir["hub/settings.json"] };
                int advanced;
                using (var hub = new UploaderHub(args, null))
                {
                    var toggle = Find<CheckBox>(hub, c => c.AccessibleName == "Advanced view");
                    // A new hub starts in the advanced view.
                    Assert.True(toggle.Checked);
                    advanced = hub.ClientSize.Width;
                    toggle.Checked = false;
                    // The simple view is narrower and hides Sync now.
                    Assert.True(hub.ClientSize.Width < advanced);
                    Assert.False(Find<Button>(hub, b => b.Text == "Sync now").Visible);
                }
                // Written by swapping in a temp file, so only the preference file is left.
                Assert.Equal(new[] { dir["hub/settings.json.hub.json"] }, Directory.GetFiles(dir["hub"]));
                // A second hub with the same settings path reads the saved simple view.
                using (var hub = new UploaderHub(args, null))
                {
                    Assert.False(Find<CheckBox>(hub, c => c.AccessibleName == "Advanced view").Checked);
                    Assert.True(hub.ClientSize.Width < advanced);
                }
            });
    }

    [Fact]
    public void ViewPreferenceCountsOnlyABooleanTrue()
    {
        using (var dir = new TempDir())
        {
            var settings = dir["settings.json"];
            // The string "true" does not count, only a JSON boolean.
            dir.Write("settings.json.hub.json", "{\"simple\":\"true\"}");
            Assert.False(UploaderHub.ReadSimpleView(settings));
            // Truncated JSON reads as false instead of throwing.
            dir.Write("settings.json.hub.json", "{\"simple\":");
            Assert.False(UploaderHub.ReadSimpleView(settings));
            // Saving and reading back must round-trip both values.
            UploaderHub.SaveSimpleView(settings, true);
            Assert.True(UploaderHub.ReadSimpleView(settings));
            UploaderHub.SaveSimpleView(settings, false);
            Assert.False(UploaderHub.ReadSimpleView(settings));
        }
    }

    static object RunValue()
    {
        // Null when the Run key or the value is missing.
        using (var key = Registry.CurrentUser.OpenSubKey(Run)) return key == null ? null : key.GetValue("FieldAtlasSolo");
    }

    static void SetRunValue(object value)
    {
        // A null value deletes the entry; the false argument lets a missing value pass without an
        // error.
        using (var key = Registry.CurrentUser.CreateSubKey(Run))
            if (value == null) key.DeleteValue("FieldAtlasSolo", false); else key.SetValue("FieldAtlasSolo", value);
    }

    [Fact]
    public void StartWithWindowsToggleMigratesWritesAndRemovesTheRunValue()
    {
        ResetSolo();
        // The user's real entry is saved here and put back in finally.
        var original = RunValue();
        try
        {
            using (var dir = new TempDir())
                OnUi(() =>
                {
                    var settings = dir["my settings.json"];
                    // The command the hub is expected to write for this exe and settings path.
                    var command = UploaderHub.StartupCommand(Application.ExecutablePath, settings);
                    // An entry in the older --config form for this exe is rewritten when the hub starts.
                    SetRunValue("\"" + Application.ExecutablePath + "\" --tray --config \"old.conf\"");
                    using (var hub = new UploaderHub(new[] { "--settings", settings }, null))
                    {
                        var toggle = Find<CheckBox>(hub, c => c.AccessibleName == "Start with Windows");
                        // The old entry counts as on and is rewritten to the current command.
                        Assert.True(toggle.Checked);
                        Assert.Equal(command, RunValue());
                        // Unchecking deletes the value; checking again writes the current command.
                        toggle.Checked = false;
                        Assert.Null(RunValue());
                        toggle.Checked = true;
                        Assert.Equal(command, RunValue());
                    }
                });
        }
        finally { SetRunValue(original); }
    }

    [Fact]
    public void StartupEntryCountsOnlyForThisExeAndSettings()
    {
        // A fresh subkey per run, so the real Run key is not touched; the whole test tree is
        // deleted afterwards.
        var subkey = @"Software\FieldAtlasTests\Run-" + Guid.NewGuid().ToString("N");
        try
        {
            var command = UploaderHub.StartupCommand(@"C:\Program Files\Field Atlas\Solo.exe", @"C:\My Data\settings.json");
            // Both paths are quoted because they contain spaces.
            Assert.Equal("\"C:\\Program Files\\Field Atlas\\Solo.exe\" --tray --settings \"C:\\My Data\\settings.json\"", command);
            UploaderHub.WriteStartup(false, subkey, command);
            Assert.False(UploaderHub.ReadStartup(subkey, command));
            // A value differing only in case still counts, so the comparison ignores case.
            UploaderHub.WriteStartup(true, subkey, command.ToUpperInvariant());
            Assert.True(UploaderHub.ReadStartup(subkey, command));
            // An entry for another exe does not count, even with the same settings path.
            UploaderHub.WriteStartup(true, subkey, UploaderHub.StartupCommand(@"C:\Other\Solo.exe", @"C:\My Data\settings.json"));
            Assert.False(UploaderHub.ReadStartup(subkey, command));
        }
        finally { Registry.CurrentUser.DeleteSubKeyTree(@"Software\FieldAtlasTests", false); }
    }

    [Fact]
    public void ReleaseNotesActivityAndWebAppOpenFromTheHub()
    {
        ResetSolo();
        // PATH is saved and restored in finally because the opener folder is put in front of it.
        var path = Environment.GetEnvironmentVariable("PATH");
        using (var dir = new TempDir())
            try
            {
                var opened = dir["opened.txt"];
                Environment.SetEnvironmentVariable("PATH", Opener(dir["opener"], opened) + ":" + path);
                var settings = dir["settings.json"];
                // A loopback address, which the hub accepts over plain http.
                new UploaderSettings { Url = "http://127.0.0.1:9" }.Save(settings);
                OnUi(() =>
                {
                    // The notes start with this client's version line.
                    using (var notes = UploaderHub.ReleaseNotesDialog())
                        Assert.StartsWith("Client S-1.0.0 - 20", Find<TextBox>(notes, t => true).Text);
                    using (var hub = new UploaderHub(new[] { "--settings", settings }, null))
                    {
                        hub.UpdateStatus("account", "cmdr-test");
                        // The account page the hub will open for Launch web app.
                        hub.UpdateStatus("account-page", "http://127.0.0.1:9/#overview");
                        ClickItem(hub, "menu", "Launch web app");
                        // A retry status, which must appear in the activity log.
                        hub.UpdateStatus("retry", "Server could not be reached.");
                        string shown = null;
                        // Captures the log text while the helper has the dialog open.
                        var done = Answer<Form>(f => f.Text == "Field Atlas - Recent activity", f => shown = Find<TextBox>(f, t => true).Text);
                        ClickItem(hub, "simpleMenu", "View full activity");
                        Assert.Null(done());
                        // The log line ends with two spaces and then the message.
                        Assert.EndsWith("  Server could not be reached.", shown);
                    }
                });
                // The opener runs as a separate process, so the test waits for its record file.
                Until(() => File.Exists(opened), "the web app to open");
                Assert.Equal("http://127.0.0.1:9/#overview", File.ReadAllText(opened).Trim());
            }
            finally { Environment.SetEnvironmentVariable("PATH", path); }
    }

    [Fact]
    public void WebAppPageOpensOnlyAnAccountPageOnTheSameSafeServer()
    {
        // A page on the same server is kept.
        Assert.Equal("https://atlas.example/#overview", UploaderHub.WebAppPage("https://atlas.example", "https://atlas.example/#overview"));
        Assert.Equal("http://localhost:4400/", UploaderHub.WebAppPage("http://localhost:4400", "http://127.0.0.1:4400/#overview"));
        // Pages with a query or with user info also fall back to the root.
        Assert.Equal("https://atlas.example/", UploaderHub.WebAppPage("https://atlas.example/", "https://atlas.example/?next=evil"));
        Assert.Equal("https://atlas.example/", UploaderHub.WebAppPage("https://atlas.example", "https://user@atlas.example/"));
        // Bad server addresses throw: plain http to a non-loopback host, a path, user info, and
        // text that is not a URL.
        foreach (var bad in new[] { "http://atlas.example", "https://atlas.example/app", "https://a@atlas.example", "not a url" })
            Assert.Throws<Exception>(() => UploaderHub.WebAppPage(bad, ""));
    }

    [Fact]
    public void ClientNotesShowOnlyThisVersionsTextItems()
    {
        // Only the release whose version matches this client is used, and its non-string items
        // such as 7 are skipped.
        var notes = UploaderHub.ClientNotes("{\"releases\":[{\"version\":\"S-0.9.0\",\"date\":\"old\",\"client\":[\"Old\"]},"
            + "{\"version\":\"S-1.0.0\",\"date\":\"2026-12-14\",\"client\":[\"First\",7,\"Second\"]}]}");
        var n = Environment.NewLine;
        // A heading with version and date, then each item as a dash line followed by a blank line.
        Assert.Equal("Client S-1.0.0 - 2026-12-14" + n + n + "- First" + n + n + "- Second" + n + n, notes);
        // When no release matches, a fixed message is returned.
        Assert.Equal("Release notes are not available for this version.", UploaderHub.ClientNotes("{\"releases\":[{\"version\":\"S-1.0.1\"}]}"));
    }

    static ExplorerOverlays Overlays(TempDir dir)
    {
        // Overlays on an empty journal folder and a server that is not expected to answer.
        return new ExplorerOverlays(dir["settings.json"], new UploaderSettings { Url = "http://127.0.0.1:9", JournalPath = Directory.CreateDirectory(dir["journals"]).FullName });
    }

    static Dictionary<string, object> Json(string text) { return OverlayJson.Obj(OverlayJson.New().DeserializeObject(text)); }

    [Fact]
    public void OverlaysShowAndSpeakOnlyWhileTheGameIsInFront()
    {
        ResetSolo();
        var error = Console.Error;
        var spoken = new StringWriter();
        var game = System.Diagnostics.Process.Start(Path.Combine(TestProgram.Bin, "EliteDangerous64"));
        GameActivity.Probe = () => !game.HasExited;
        using (var dir = new TempDir())
            try
            {
                // Synchronized because SpeakAsync writes from a thread-pool thread while this
                // thread reads the text.
                Console.SetError(TextWriter.Synchronized(spoken));
                var journal = dir.Write("journals/Journal.2026-01-01T000000.01.log", "{\"event\":\"Fileheader\",\"part\":1}\n{\"event\":\"Commander\",\"Name\":\"Jameson\"}\n"
                    + "{\"event\":\"Location\",\"StarSystem\":\"Sol\",\"SystemAddress\":100}\n");
                OnUi(() =>
                {
                    OwnContinuations();
                    using (var overlays = Overlays(dir))
                    {
                        // Voice must be on for the destination to be spoken.
                        overlays.Preferences.voice = true;
                        // Pumps this thread's messages every 50 ms until condition holds, giving
                        // up after 20 seconds.
                        Action<Func<bool>, string> pump = (condition, what) =>
                        {
                            // The overlays' own timer runs on this thread's messages; the game keeps its status fresh.
                            for (var limit = DateTime.UtcNow.AddSeconds(20); DateTime.UtcNow < limit; Thread.Sleep(50))
                            {
                                File.WriteAllText(dir["journals/Status.json"], "{\"event\":\"Status\",\"Flags\":16777240,\"Flags2\":0,\"GuiFocus\":0}");
                                Application.DoEvents();
                                if (condition()) return;
                            }
                            throw new TimeoutException("Timed out waiting for " + what);
                        };
                        var route = overlays.Panels["route"];
                        // Waits until the overlays are online and have read the journal already
                        // there.
                        pump(() => overlays.Model.Online && !overlays.JournalCatchingUp, "the journal");
                        // A new target line, which should show the route panel and start a spoken
                        // cue.
                        File.AppendAllText(journal, "{\"event\":\"FSDTarget\",\"Name\":\"Barnard's Star\",\"SystemAddress\":200,\"StarClass\":\"M\"}\n");
                        // With the game's window in front, the route panel shows over it and the next destination is spoken.
                        pump(() => route.Visible && spoken.ToString().Contains("speech: Next destination: Barnard's Star."), "the route panel and its cue");
                        // The overlays cover the whole primary screen.
                        Assert.Equal(Screen.PrimaryScreen.Bounds, overlays.Bounds);
                        // Once the game exits, the overlays must hide.
                        game.Kill();
                        pump(() => !route.Visible, "the overlays to hide");
                    }
                });
            }
            finally { Console.SetError(error); GameClosed(); try { game.Kill(); } catch { } game.Dispose(); }
    }

    [Fact]
    public void OverlaySettingsDialogSavesChangedPreferences()
    {
        ResetSolo();
        using (var dir = new TempDir())
            OnUi(() =>
            {
                using (var overlays = Overlays(dir))
                {
                    var done = Answer<OverlaySettings>(f => true, dialog =>
                    {
                        // The status text shows the change was saved at once, before Done is
                        // clicked.
                        Find<CheckBox>(dialog, c => c.Name == "voice-enabled").Checked = true;
                        Find<ComboBox>(dialog, c => c.Name == "exploration-goal").SelectedIndex = 1;
                        Assert.Equal("Saved. Your changes apply immediately.", Find<Label>(dialog, l => l.AccessibleName == "Overlay settings status").Text);
                        Find<Button>(dialog, b => b.Text == "Done").PerformClick();
                    });
                    // Opens the settings dialog, which the helper answers.
                    overlays.Configure(null);
                    Assert.Null(done());
                }
                // New overlays must read the saved preferences; goal index 1 is stored as credits.
                using (var again = Overlays(dir))
                {
                    Assert.True(again.Preferences.voice);
                    Assert.Equal("credits", again.Preferences.goal);
                }
            });
    }

    [Fact]
    public void TargetsComeFromAMatchingSummaryLessFinishedBodiesElseFromLocalScans()
    {
        ResetSolo();
        using (var dir = new TempDir())
            OnUi(() =>
            {
                using (var overlays = Overlays(dir))
                {
                    // Sol 1 is scanned but not mapped, while Sol 2 is scanned and then mapped.
                    foreach (var line in new[] {
                        "{\"event\":\"Commander\",\"Name\":\"Jameson\"}", "{\"event\":\"Location\",\"StarSystem\":\"Sol\",\"SystemAddress\":100}",
                        "{\"event\":\"Scan\",\"BodyID\":1,\"BodyName\":\"Sol 1\",\"SystemAddress\":100,\"PlanetClass\":\"Earthlike body\",\"MassEM\":1,\"DistanceFromArrivalLS\":500}",
                        "{\"event\":\"Scan\",\"BodyID\":2,\"BodyName\":\"Sol 2\",\"SystemAddress\":100,\"PlanetClass\":\"Water world\",\"MassEM\":1,\"DistanceFromArrivalLS\":900}",
                        "{\"event\":\"SAAScanComplete\",\"BodyID\":2,\"SystemAddress\":100}" })
                        overlays.Model.Apply(Json(line), false);
                    // The summary names the commander in capitals, yet it is used, so the name
                    // match ignores case.
                    overlays.Model.Summary = Json("{\"version\":1,\"commander\":\"JAMESON\",\"systemAddress\":100,\"goal\":\"balanced\",\"targets\":["
                        + "{\"id\":2,\"name\":\"Sol 2\",\"mapping\":true},{\"id\":3,\"name\":\"Sol 3\",\"bioSignals\":2}]}");
                    // Sol 2 is already mapped here, so of the server's targets only Sol 3 is left.
                    Assert.Equal(new object[] { "Sol 3" }, overlays.Targets().Select(r => r["name"]));
                    // A summary for another goal is not used: the local scans give the unmapped Sol 1.
                    overlays.Preferences.goal = "credits";
                    // The summary's goal is balanced, so under credits only local scans count and
                    // the unmapped Sol 1 is chosen.
                    var local = Assert.Single(overlays.Targets());
                    Assert.Equal(new object[] { "Sol 1", true }, new[] { local["name"], local["mapping"] });
                }
            });
    }

    [Fact]
    public void JournalHistoryAddsNoMarkersWhileNewCompleteLinesPinBioSites()
    {
        ResetSolo();
        // Builds a CodexEntry line for one species on Sol 6 at the given latitude.
        Func<int, string> codex = latitude => "{\"event\":\"CodexEntry\",\"Name\":\"$Codex_Ent_Testus_01_F_Name;\",\"SystemAddress\":100,\"BodyID\":6,\"BodyName\":\"Sol 6\",\"Latitude\":" + latitude + ",\"Longitude\":20}";
        using (var dir = new TempDir())
            OnUi(() =>
            {
                var journal = dir.Write("journals/Journal.2026-01-01T000000.01.log", "{\"event\":\"Fileheader\",\"part\":1}\n{\"event\":\"Commander\",\"Name\":\"Jameson\"}\n"
                    + "{\"event\":\"Location\",\"StarSystem\":\"Sol\",\"SystemAddress\":100}\n" + codex(1) + "\n");
                using (var overlays = Overlays(dir))
                {
                    // The catalogue maps the codex name to a species, which the pin shows.
                    overlays.Model.LoadCatalogue("[{\"token\":\"$Codex_Ent_Testus_01_F_Name;\",\"species\":\"Testus Alpha\",\"genus\":\"Stratum\",\"reward\":1000000}]");
                    // Lines already in the journal are read as history and add no pins.
                    overlays.ReadJournal();
                    Assert.Empty(overlays.Model.Current.pins);
                    // One new complete line and one the game is still writing.
                    File.AppendAllText(journal, codex(5) + "\n" + codex(7).Substring(0, 30));
                    overlays.ReadJournal();
                    var pin = Assert.Single(overlays.Model.Current.pins);
                    Assert.Equal(new object[] { "Testus Alpha", 5.0, true }, new object[] { pin.species, pin.latitude, pin.pending });
                    // The ledger stops before the unfinished 30 characters, ready to read them
                    // once they are complete.
                    Assert.Equal(new FileInfo(journal).Length - 30, overlays.Model.Ledger.offset);
                }
            });
    }
}
