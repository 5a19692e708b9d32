/*
 * Tests self-updating. Staging fetches a channel manifest, checks origin, version, size and
 * checksum, and downloads the release into a fresh stage folder. --apply-update runs a plan
 * pointing at the staged MSI, installs it and relaunches the app. A monitor polls the account API
 * and decides when to stage. A local TestServer serves the Package text along with the manifest
 * made from it. Each refusal's exact message is asserted, so those strings are part of what the
 * tests hold the code to.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

// U11/S8: --apply-update PLAN; the staging rules behind it; S9: the Solo update monitor.
public class UpdateTests : IDisposable
{
    /// <summary>
    /// ProductVersion 1.0.1 must agree with the manifest version S-1.0.1; changing it to 1.0.2
    /// fails staging as the wrong release.
    /// </summary>
    const string Package = "[Property]\nProductName=Field Atlas Solo (Preview)\nUpgradeCode={D67AAB87-ABF9-473C-B8D4-2A90156EBD94}\nProductVersion=1.0.1\n";
    readonly TempDir temp = new TempDir();

    public void Dispose() { temp.Dispose(); }

    /// <summary>
    /// Lowercase hex SHA-256, 64 characters, the form manifests and plans carry.
    /// </summary>
    static string Sha(byte[] bytes)
    {
        using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// A manifest the validator accepts for the given bytes; tests break one field at a time to
    /// trigger one refusal each.
    /// </summary>
    static UploaderUpdate.Manifest Manifest(byte[] package, string version = "S-1.0.1")
    {
        return new UploaderUpdate.Manifest { application = "Field Atlas Solo", channel = "stable", platform = "windows-x64", version = version,
            url = "/solo/Field-Atlas-Solo-" + version + ".msi", sha256 = Sha(package), bytes = package.Length };
    }

    /// <summary>
    /// Serves latest.json, or 404 when manifest is null, with a leading byte-order mark the staging
    /// code must read past, and the package at the manifest's URL; any other path gets 404.
    /// </summary>
    static TestServer Channel(string manifest, byte[] package, string version = "S-1.0.1")
    {
        return new TestServer(r =>
            r.Path == "/solo/latest.json" ? (manifest == null ? TestServer.Reply(404, "") : TestServer.Reply(200, "\uFEFF" + manifest))
            : r.Path == "/solo/Field-Atlas-Solo-" + version + ".msi" ? new TestServer.Response { Bytes = package, ContentType = "application/octet-stream" }
            : TestServer.Reply(404, ""));
    }

    [Fact]
    public void ApplyUpdateInstallsAValidatedPlanAndRelaunchesSolo()
    {
        var data = temp["data"];
        // Points the data folder at the temp directory via XDG_DATA_HOME.
        var env = new Dictionary<string, string> { { "XDG_DATA_HOME", data } };
        // The installed executable is a shell script that appends its arguments to relaunched.txt,
        // so each relaunch leaves one line.
        var installed = temp.Write("data/Programs/Field Atlas Solo/Field-Atlas-Solo.exe", "#!/bin/sh\necho \"$@\" >> \"" + temp["relaunched.txt"] + "\"\n");
        System.Diagnostics.Process.Start("chmod", "+x \"" + installed + "\"").WaitForExit();
        // The first executable installs; the second sees a package that changed after the plan's
        // hash was taken.
        foreach (var exe in new[] { "Field-Atlas-Uploader.exe", "Field-Atlas-Solo.exe" })
        {
            var stage = Path.Combine(data, "FieldAtlasSolo", "updates", "stage-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(stage);
            var msi = Path.Combine(stage, "update.msi");
            File.WriteAllText(msi, Package);
            var plan = Path.Combine(stage, "plan.json");
            // The closing Solo: a live process that is not the updater's child and exits a moment after it starts.
            var parent = System.Diagnostics.Process.Start("sleep", "2");
            File.WriteAllText(plan, new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(new UploaderUpdate.Plan {
                stage = msi, target = installed, version = "S-1.0.1", sha256 = Sha(File.ReadAllBytes(msi)), parent = parent.Id }));
            // Appending after hashing makes the staged file differ from plan.sha256.
            if (exe == "Field-Atlas-Solo.exe") File.AppendAllText(msi, "Extra=1\n");

            var result = TestProgram.Run(exe, "--apply-update \"" + plan + "\"", null, env);
            var error = Path.Combine(data, "FieldAtlasSolo", "updates", "last-error.txt");
            if (exe == "Field-Atlas-Uploader.exe")
            {
                Assert.Equal(0, result.ExitCode);
                Assert.Contains("Installation completed successfully", File.ReadAllText(Path.Combine(stage, "install.log")));
                Assert.False(File.Exists(error));
                // The install waited for Solo to close.
                Assert.True(parent.HasExited);
            }
            else
            {
                Assert.Equal(1, result.ExitCode);
                Assert.Equal("Staged Solo MSI was changed.", File.ReadAllText(error));
                Assert.False(File.Exists(Path.Combine(stage, "install.log")));
            }
        }
        // Both runs relaunch, the failed one too; waits up to 5 s (50 × 100 ms) for two lines.
        for (int i = 0; i < 50 && (!File.Exists(temp["relaunched.txt"]) || File.ReadAllLines(temp["relaunched.txt"]).Length < 2); i++) Thread.Sleep(100);
        Assert.Equal(new[] { "--tray --skip-update", "--tray --skip-update" }, File.ReadAllLines(temp["relaunched.txt"]));
    }

    [Fact]
    public void StageDownloadsAVerifiedNewerReleaseBesideItsManifest()
    {
        var package = Encoding.UTF8.GetBytes(Package);
        var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
        using (var server = Channel(serializer.Serialize(Manifest(package)), package))
        {
            // The result is update.msi in a stage-<32 hex> folder directly under the updates root,
            // with the manifest written beside it as update.msi.manifest.json.
            var file = UploaderUpdate.Stage(new Uri(server.Url + "/"), temp["updates"], CancellationToken.None);
            Assert.Equal("update.msi", Path.GetFileName(file));
            Assert.Matches("^stage-[a-f0-9]{32}$", Path.GetFileName(Path.GetDirectoryName(file)));
            Assert.Equal(temp["updates"], Path.GetDirectoryName(Path.GetDirectoryName(file)));
            Assert.Equal(package, File.ReadAllBytes(file));
            Assert.Equal("S-1.0.1", serializer.Deserialize<UploaderUpdate.Manifest>(File.ReadAllText(file + ".manifest.json")).version);
        }
    }

    [Fact]
    public void StageRefusesUnofficialOriginsOldOrMissingReleasesAndBadPackages()
    {
        var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
        var package = Encoding.UTF8.GetBytes(Package);
        Func<string, byte[], string, string> stage = (manifest, bytes, version) =>
        {
            using (var server = Channel(manifest, bytes, version))
            {
                try { return UploaderUpdate.Stage(new Uri(server.Url + "/"), temp["updates"], CancellationToken.None) ?? "none"; }
                catch (Exception error) { return error.Message; }
            }
        };
        // Any origin other than the official HTTPS channel is refused, local HTTP included.
        foreach (var origin in new[] { "https://updates.example/", "http://solo-updates.example/", "http://127.0.0.1:9/solo/" })
            Assert.Equal("Solo updates require the official HTTPS channel.",
                Assert.Throws<Exception>(() => UploaderUpdate.Stage(new Uri(origin), temp["updates"], CancellationToken.None)).Message);
        // No manifest (404) and a version that is not newer both return null, shown as none.
        Assert.Equal("none", stage(null, package, "S-1.0.1"));
        var current = Manifest(package, "S-1.0.0");
        Assert.Equal("none", stage(serializer.Serialize(current), package, "S-1.0.0"));
        var tampered = Manifest(package); tampered.sha256 = new string('0', 64);
        Assert.Equal("Solo MSI checksum mismatch.", stage(serializer.Serialize(tampered), package, "S-1.0.1"));
        // A declared size one byte short of the real package refuses the download.
        var oversized = Manifest(package); oversized.bytes = package.Length - 1;
        Assert.Equal("Solo update download refused.", stage(serializer.Serialize(oversized), package, "S-1.0.1"));
        var invalid = Manifest(package); invalid.channel = "beta";
        Assert.Equal("Invalid Solo update manifest.", stage(serializer.Serialize(invalid), package, "S-1.0.1"));
        // None of these refusals leaves an updates folder behind.
        Assert.False(Directory.Exists(temp["updates"]));

        // These two fail after download: the folder exists, but every staged file is removed.
        var other = Encoding.UTF8.GetBytes(Package.Replace("1.0.1", "1.0.2"));
        Assert.Equal("MSI is not the expected Solo release.", stage(serializer.Serialize(Manifest(other)), other, "S-1.0.1"));
        var text = Encoding.UTF8.GetBytes("not a package\n");
        Assert.Equal("Not a valid MSI package.", stage(serializer.Serialize(Manifest(text)), text, "S-1.0.1"));
        Assert.Empty(Directory.GetFiles(temp["updates"], "*", SearchOption.AllDirectories));
    }

    [Fact]
    public void VersionsManifestsAndPlansFollowTheirRules()
    {
        // Versions compare numerically part by part, so 1.10 is above 1.2.
        Assert.True(UploaderUpdate.Newer("S-1.10.0", "S-1.2.0"));
        Assert.True(UploaderUpdate.Newer("S-2.0.0", "S-1.9999.9999"));
        // Equal or older versions, a missing S- on either side, a suffix, a 10000 major or only
        // two parts all count as not newer.
        foreach (var pair in new[] { "S-1.0.0|S-1.0.0", "S-1.0.0|S-1.0.1", "1.0.1|S-1.0.0", "S-1.0.1-beta|S-1.0.0", "S-10000.0.0|S-1.0.0", "S-1.0.1|1.0.0", "S-1.0|S-0.9.0" })
            Assert.False(UploaderUpdate.Newer(pair.Split('|')[0], pair.Split('|')[1]), pair);

        var package = new byte[] { 1 };
        UploaderUpdate.ValidateManifest(Manifest(package));
        // Each lambda breaks one field; 268435457 is one byte over 256 MiB (268435456).
        var broken = new List<Action<UploaderUpdate.Manifest>> { m => m.application = "Field Atlas", m => m.platform = "linux-x64",
            m => m.version = "S-1.0", m => m.url = "/solo/other.msi", m => m.bytes = 0, m => m.bytes = 268435457, m => m.sha256 = "zz" };
        foreach (var breakIt in broken)
        {
            var manifest = Manifest(package); breakIt(manifest);
            Assert.Equal("Invalid Solo update manifest.", Assert.Throws<Exception>(() => UploaderUpdate.ValidateManifest(manifest)).Message);
        }
        Assert.Throws<Exception>(() => UploaderUpdate.ValidateManifest(null));

        var dir = Path.Combine(UploaderUpdate.UpdateRoot, "stage-" + new string('a', 32));
        Func<UploaderUpdate.Plan> plan = () => new UploaderUpdate.Plan { stage = Path.Combine(dir, "update.msi"), target = UploaderUpdate.InstalledExe,
            version = "S-1.0.1", sha256 = new string('a', 64), parent = 42 };
        // A zero parent, a target other than InstalledExe, version S-1.0.0 or a short hash each
        // make the plan invalid.
        var invalidPlans = new List<Action<UploaderUpdate.Plan>> { p => p.parent = 0, p => p.target = "/tmp/Field-Atlas-Solo.exe",
            p => p.version = "S-1.0.0", p => p.sha256 = "abc" };
        foreach (var breakIt in invalidPlans)
        {
            var p = plan(); breakIt(p);
            Assert.Equal("Invalid Solo update plan.", Assert.Throws<Exception>(() => UploaderUpdate.ValidatePlan(p, Path.Combine(dir, "plan.json"))).Message);
        }
        // The stage must be update.msi in a lowercase 32-hex stage folder directly under
        // UpdateRoot.
        var invalidPaths = new List<Action<UploaderUpdate.Plan>> { p => p.stage = Path.Combine(temp.Path, "stage-" + new string('a', 32), "update.msi"),
            p => p.stage = Path.Combine(UploaderUpdate.UpdateRoot, "stage-A", "update.msi"), p => p.stage = Path.Combine(dir, "other.msi") };
        foreach (var breakIt in invalidPaths)
        {
            var p = plan(); breakIt(p);
            Assert.Equal("Invalid Solo update staging path.", Assert.Throws<Exception>(() => UploaderUpdate.ValidatePlan(p, Path.Combine(Path.GetDirectoryName(p.stage), "plan.json"))).Message);
        }
        // The plan file must sit in the stage folder too.
        Assert.Equal("Invalid Solo update staging path.", Assert.Throws<Exception>(() => UploaderUpdate.ValidatePlan(plan(), temp["plan.json"])).Message);
    }

    [Fact]
    public void MonitorStagesWhenAskedOrDueAndOtherwiseWaits()
    {
        // The server lambda captures these, so changing them changes the next replies.
        bool automatic = false; string requested = "false";
        using (var server = new TestServer(r => r.Query == "?action=auto-update"
            ? TestServer.Reply(200, "{\"ok\":true,\"autoUpdateEnabled\":" + (automatic ? "true" : "false") + ",\"updateConsentVersion\":\"2026-10-30-solo\"}")
            : r.Query == "?action=update-client" ? TestServer.Reply(200, "{\"ok\":true,\"requested\":" + requested + "}") : TestServer.Reply(404, "")))
        {
            var reports = new List<string>();
            Func<string[], UploaderUpdateMonitor> monitor = args => new UploaderUpdateMonitor(new Uri(server.Url + "/"), "engine-key", args,
                CancellationToken.None, false, (mode, message) => reports.Add(mode));
            const string NotInstalled = "Install Solo with its MSI before enabling unattended installation.";
            using (var idle = monitor(new string[0]))
            {
                // Neither requested nor automatic: nothing is staged.
                Assert.False(idle.Check());
                requested = "true";
                // A request fails here with NotInstalled.
                Assert.Equal(NotInstalled, Assert.Throws<Exception>(() => idle.Check()).Message);
                // A requested value that is not a boolean cannot be read.
                requested = "\"yes\"";
                Assert.Equal("The update request could not be read.", Assert.Throws<Exception>(() => idle.Check()).Message);
            }
            // --skip-update turns down even a request with automatic updates on.
            using (var skipping = monitor(new[] { "--skip-update" }))
            {
                requested = "true"; automatic = true;
                Assert.False(skipping.Check());
            }
            using (var scheduled = monitor(new string[0]))
            {
                // With automatic updates on and nothing requested, the first check is due and
                // tries to stage.
                requested = "false";
                Assert.Equal(NotInstalled, Assert.Throws<Exception>(() => scheduled.Check()).Message);
                Assert.False(scheduled.Check()); // the next automatic check is six hours away
            }
            // The report callback is never called in these cases.
            Assert.Empty(reports);
            // Every request carried the engine key as a bearer token.
            Assert.All(server.Requests, r => Assert.Equal("Bearer engine-key", r.Headers["Authorization"]));
        }
    }
}
