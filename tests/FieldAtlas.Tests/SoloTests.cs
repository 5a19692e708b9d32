/*
 * Runs Field-Atlas-Solo.exe through its launcher as a child process, with HOME and the data
 * folders pointed into a temporary folder. It checks the desktop preview, the smoke test and
 * firewall rule handling, and drives the folder picker dialog on the UI thread. The desktop
 * preview test leaves processes running, so its finally kills the whole process tree found through
 * /proc, not only the launcher. HTTP checks go through Get, which turns failures into an empty
 * string so polling loops keep waiting.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

// Field-Atlas-Solo.exe run as its users run it (S1, S2, S7), and its folder picker (S3).
public class SoloTests
{
    /// <summary>
    /// Keeps the home folder and both data folders inside the test's own temporary folder.
    /// </summary>
    static Dictionary<string, string> Env(TempDir dir)
    {
        return new Dictionary<string, string> { { "HOME", dir.Path }, { "STUB_DATA_DIR", dir["engine"] }, { "SOLO_DATA_DIR", dir["solo"] } };
    }

    /// <summary>The process and all its descendants (Solo's engine among them), collected before any is killed.</summary>
    static void KillTree(int root)
    {
        // Breadth-first: the list grows while it is walked, so the children of newly found
        // processes are scanned in turn.
        var tree = new List<int> { root };
        for (int i = 0; i < tree.Count; i++)
            foreach (var folder in Directory.GetDirectories("/proc"))
            {
                int id;
                if (!int.TryParse(Path.GetFileName(folder), out id)) continue;
                try
                {
                    // A process can exit between listing and reading; that raises IOException, and
                    // the process is skipped.
                    var stat = File.ReadAllText(Path.Combine(folder, "stat"));
                    // Taking the text after the last ')' skips the command name, which may hold
                    // spaces or brackets. After ") " the fields are the state and then the parent
                    // id, so "42 (node) S 17 ..." gives parent 17 at index 1.
                    if (int.Parse(stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[1]) == tree[i] && !tree.Contains(id)) tree.Add(id);
                }
                catch (IOException) { }
            }
        // Kill errors are ignored, for example for processes that have already exited.
        foreach (var id in tree) try { using (var p = Process.GetProcessById(id)) p.Kill(); } catch { }
    }

    static string Get(string url)
    {
        // Returns "" on any WebException, including refused connections and error statuses, so
        // callers polling with Until simply retry.
        try { using (var client = new WebClient()) return client.DownloadString(url); }
        catch (WebException) { return ""; }
    }

    [Fact]
    public void DesktopPreviewStartsItsEngineOpensTheOverviewAndRunsTheHub()
    {
        using (var dir = new TempDir())
        {
            var opened = dir["opened.txt"];
            var env = Env(dir);
            env["JOURNAL_PATH"] = Directory.CreateDirectory(dir["journals"]).FullName;
            // The opener placed first on PATH lets the test read the URL that Solo opens from
            // opened.txt.
            env["PATH"] = GuiTests.Opener(dir["opener"], opened) + ":" + Environment.GetEnvironmentVariable("PATH");
            var solo = TestProgram.Start("Field-Atlas-Solo.exe", "--desktop-preview --skip-update", env);
            try
            {
                // Also stops waiting if Solo exits, so a crash fails fast and the next assert
                // shows its standard error.
                GuiTests.Until(() => File.Exists(opened) || solo.HasExited, "the overview to open", 60000);
                Assert.False(solo.HasExited, solo.HasExited ? solo.StandardError.ReadToEnd() : "");
                Assert.Equal("http://127.0.0.1:4349/#overview", File.ReadAllText(opened).Trim());
                // The engine answering on the preview port is the one Solo started.
                var engine = int.Parse(Regex.Match(Get("http://127.0.0.1:4349/api/solo/status"), "\"processId\":(\\d+)").Groups[1].Value);
                Assert.Contains("PPid:\t" + solo.Id + "\n", File.ReadAllText("/proc/" + engine + "/status"));
                Assert.True(File.Exists(Path.Combine(dir["solo"], "uploader", "settings.json")));
                // The hub's uploader checks in with the engine, using the key and folder from the desktop config.
                GuiTests.Until(() => Regex.IsMatch(Get("http://127.0.0.1:4349/"), "Last client check: (sleeping|active) S-1\\.0\\.0"), "the hub's check-in", 60000);
                Assert.False(solo.HasExited);
                // A second launch, its own process, only opens the overview again: no second engine starts.
                File.Delete(opened);
                // A second launch must exit 0 while the first one keeps running.
                Assert.Equal(0, TestProgram.Run("Field-Atlas-Solo.exe", "--desktop-preview --skip-update", env: env).ExitCode);
                GuiTests.Until(() => File.Exists(opened), "the overview to open again");
                Assert.Equal("http://127.0.0.1:4349/#overview", File.ReadAllText(opened).Trim());
                // The same processId shows that the second launch started no new engine.
                Assert.Contains("\"processId\":" + engine + ",", Get("http://127.0.0.1:4349/api/solo/status"));
                Assert.False(solo.HasExited);
            }
            finally { KillTree(solo.Id); solo.Dispose(); }
        }
    }

    [Fact]
    public void SmokeTestStartsTheEngineAndShutsItDownCleanly()
    {
        using (var dir = new TempDir())
        {
            // The exact output line and exit code 0 confirm the smoke test. Afterwards, connecting
            // to 4338 must fail, so nothing is left listening there.
            var result = TestProgram.Run("Field-Atlas-Solo.exe", "--smoke-test", env: Env(dir));
            Assert.Equal("Solo launcher started its bundled engine and shut it down cleanly.\n", result.Output);
            Assert.Equal(0, result.ExitCode);
            using (var probe = new TcpClient())
                Assert.ThrowsAny<SocketException>(() => probe.Connect(IPAddress.Loopback, 4338));
        }
    }

    [Fact]
    public void FolderPickerReturnsTheChosenFolderOrNothingWhenCancelled()
    {
        using (var dir = new TempDir())
            GuiTests.OnUi(() =>
            {
                // Runs the picker twice, once accepting and once cancelling the Browse For Folder
                // dialog.
                foreach (var button in new[] { "OK", "Cancel" })
                {
                    // The answer is registered before Choose blocks in the modal dialog, so the
                    // button can be clicked while the dialog is open.
                    var done = GuiTests.Answer<Form>(f => f.Text == "Browse For Folder",
                        f => GuiTests.Find<Button>(f, b => b.Text == button).PerformClick());
                    var chosen = JournalFolderPicker.Choose(dir.Path);
                    Assert.Null(done());
                    // OK returns the starting folder unchanged, and Cancel returns an empty string
                    // rather than null.
                    Assert.Equal(button == "OK" ? dir.Path : "", chosen);
                }
            });
    }

    [Fact]
    public void ConfigureFirewallAddsTheHomeNetworkRuleOnceAndRemovesIt()
    {
        using (var dir = new TempDir())
        {
            var env = Env(dir);
            // FIREWALL_RULES names the file that the rules are read back from.
            env["FIREWALL_RULES"] = dir["rules.txt"];
            Func<string, int> configure = change => TestProgram.Run("Field-Atlas-Solo.exe", "--configure-firewall " + change, env: env).ExitCode;
            Assert.Equal(0, configure("enable"));
            // Enabling twice must still leave exactly one rule line.
            Assert.Equal(0, configure("enable"));
            // The rule allows inbound TCP on port 4331 from the local subnet on private networks,
            // for the bundled node.exe under bin/runtime.
            Assert.Equal("FieldAtlasSolo-HomeNetwork\tDisplayName=Field Atlas Solo home network\tDirection=Inbound\tAction=Allow\tProtocol=TCP"
                + "\tLocalPort=4331\tProfile=Private\tRemoteAddress=LocalSubnet\tProgram=" + Path.Combine(TestProgram.Bin, "runtime", "node.exe"),
                Assert.Single(File.ReadAllLines(dir["rules.txt"])));
            Assert.Equal(0, configure("disable"));
            // Disabling leaves the file empty rather than deleting it; ReadAllLines would throw on
            // a missing file.
            Assert.Empty(File.ReadAllLines(dir["rules.txt"]));
        }
    }
}
