/*
 * Downloads, verifies and installs application updates, and also holds helpers for a firewall
 * rule, game-process detection and the server's auto-update setting. Prepare calls Stage, which
 * fetches a JSON manifest, validates it, downloads the MSI under size and SHA-256 checks, and
 * writes it with a manifest copy into a fresh stage directory. Prepare then copies the running
 * executable into that directory, writes a plan file and launches the copy with --apply-update.
 * Apply, running in that copy, revalidates the plan, rehashes and rechecks the MSI, waits for the
 * parent to exit, runs msiexec silently and restarts the installed app.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;

internal static class UploaderUpdate
{
    /// <summary>
    /// Version in "S-major.minor.patch" form. Newer and ValidatePlan compare against it, and
    /// ValidateMsi matches ProductVersion against the text after the "S-" prefix.
    /// </summary>
    internal const string Current = "S-1.0.0";
    /// <summary>
    /// Compared case-insensitively with the MSI's UpgradeCode property after its braces are
    /// trimmed.
    /// </summary>
    internal const string UpgradeCode = "D67AAB87-ABF9-473C-B8D4-2A90156EBD94";
    /// <summary>
    /// Shared by Stage, Prepare and Apply to write and read the manifest copy and the plan file.
    /// </summary>
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

    /// <summary>
    /// Windows Installer entry points. Each returns 0 on success, and callers treat any nonzero
    /// result as failure. Every handle opened here is released with MsiCloseHandle in a finally
    /// block.
    /// </summary>
    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern uint MsiOpenDatabase(string file, IntPtr persist, out IntPtr handle);
    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern uint MsiDatabaseOpenView(IntPtr database, string query, out IntPtr view);
    [DllImport("msi.dll")]
    private static extern uint MsiViewExecute(IntPtr view, IntPtr record);
    [DllImport("msi.dll")]
    private static extern uint MsiViewFetch(IntPtr view, out IntPtr record);
    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern uint MsiRecordGetString(IntPtr record, uint field, StringBuilder value, ref uint length);
    [DllImport("msi.dll")]
    private static extern uint MsiCreateRecord(uint count);
    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern uint MsiRecordSetString(IntPtr record, uint field, string value);
    [DllImport("msi.dll")]
    private static extern uint MsiCloseHandle(IntPtr handle);

    /// <summary>
    /// Per-user folder that holds the stage directories and last-error.txt.
    /// </summary>
    internal static string UpdateRoot { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FieldAtlasSolo", "updates"); } }
    /// <summary>
    /// Per-user install location. Prepare refuses to run unless the current executable is this
    /// file, and Start relaunches it.
    /// </summary>
    internal static string InstalledExe { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Field Atlas Solo", "Field-Atlas-Solo.exe"); } }

    internal class Manifest
    {
        /// <summary>
        /// Field names match the JSON keys of latest.json. bytes is the exact expected MSI size,
        /// used both as the download cap and as the final length check.
        /// </summary>
        public string application, channel, platform, version, url, sha256;
        public long bytes;
    }

    internal class Plan
    {
        /// <summary>
        /// Handoff from Prepare to Apply. stage is the full path of update.msi, and parent is the
        /// process id Apply waits on before installing.
        /// </summary>
        public string stage, target, version, sha256;
        public int parent;
    }

    private static string Hash(byte[] bytes)
    {
        // Produces 64 lowercase hex characters. Every comparison against it is still
        // case-insensitive.
        using (var hash = System.Security.Cryptography.SHA256.Create())
            return BitConverter.ToString(hash.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
    }

    internal static bool Newer(string candidate, string current)
    {
        // Both strings must be "S-" plus three 1–4 digit parts, or the result is false. The parts
        // are then compared numerically through Version: "S-1.0.10" against "S-1.0.9" yields
        // 1.0.10 > 1.0.9, so true, where plain string ordering would rank them the other way.
        if (!Regex.IsMatch(candidate ?? "", @"\AS-\d{1,4}\.\d{1,4}\.\d{1,4}\z")) return false;
        Version a, b;
        return Regex.IsMatch(current ?? "", @"\AS-\d{1,4}\.\d{1,4}\.\d{1,4}\z")
            && Version.TryParse(candidate.Substring(2), out a) && Version.TryParse(current.Substring(2), out b) && a > b;
    }

    internal static bool ShouldUpdate(bool automatic, bool requested, bool skip, DateTime now, DateTime next)
    {
        // skip overrides everything, and an explicit request ignores the schedule. For example,
        // automatic=true, requested=false and now equal to next gives true.
        return !skip && (requested || (automatic && now >= next));
    }

    internal static bool Confirm(Uri origin, CancellationToken cancel)
    {
        // Returns true for any origin and token; neither argument is read.
        return true;
    }

    internal static void ValidateManifest(Manifest m)
    {
        // Any mismatch raises the same exception. url must be exactly the path derived from
        // version, so the download stays on the manifest's origin. bytes must be 1 to 268435456
        // (256 MiB), and sha256 must be 64 hex digits.
        if (m == null || m.application != "Field Atlas Solo" || m.channel != "stable" || m.platform != "windows-x64" ||
            !Regex.IsMatch(m.version ?? "", @"\AS-\d{1,4}\.\d{1,4}\.\d{1,4}\z") ||
            m.url != "/solo/Field-Atlas-Solo-" + m.version + ".msi" || m.bytes < 1 || m.bytes > 268435456 ||
            !Regex.IsMatch(m.sha256 ?? "", @"\A[0-9a-fA-F]{64}\z"))
            throw new Exception("Invalid Solo update manifest.");
    }

    private static byte[] Read(HttpResponseMessage response, long limit, CancellationToken cancel)
    {
        // Refuses up front a failed status or a declared Content-Length over the limit. A missing
        // Content-Length compares false here, so the loop below still enforces the limit.
        if (!response.IsSuccessStatusCode || response.Content.Headers.ContentLength > limit)
            throw new Exception("Solo update download refused.");
        using (var source = response.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
        using (var copy = new MemoryStream()) {
            var buffer = new byte[65536]; int n;
            while ((n = source.ReadAsync(buffer, 0, buffer.Length, cancel).GetAwaiter().GetResult()) > 0) {
                // The cap is checked before each write: with limit 100 and 96 bytes already
                // copied, an 8-byte chunk gives 104 > 100 and throws.
                if (copy.Length + n > limit) throw new Exception("Solo update exceeds its size limit.");
                copy.Write(buffer, 0, n);
            }
            return copy.ToArray();
        }
    }

    /// <summary>
    /// Returns null when no manifest is published or the published version is not newer than
    /// Current. Otherwise it returns the path of a verified update.msi, and it throws on every
    /// other failure.
    /// </summary>
    internal static string Stage(Uri origin, string root, CancellationToken cancel)
    {
        // Origin must be a bare root (no user info, path, query or fragment), and must be either
        // HTTPS to the one fixed host or plain HTTP to a loopback address.
        if (origin.UserInfo.Length != 0 || origin.AbsolutePath != "/" || origin.Query.Length != 0 || origin.Fragment.Length != 0 || (origin.Scheme != "https" || origin.Host != "solo-updates.example") && (origin.Scheme != "http" || !origin.IsLoopback)) throw new Exception("Solo updates require the official HTTPS channel.");
        using (var request = CancellationTokenSource.CreateLinkedTokenSource(cancel))
        using (var client = new HttpClient(new HttpClientHandler{AllowAutoRedirect=false}) { Timeout=TimeSpan.FromMinutes(3) }) {
            // The linked source adds a three-minute overall deadline on top of the caller's token.
            // Reassigning cancel makes every later call observe both.
            request.CancelAfter(TimeSpan.FromMinutes(3)); cancel = request.Token;
            Manifest m;
            using (var response = client.GetAsync(new Uri(origin, "/solo/latest.json"), cancel).GetAwaiter().GetResult()) {
                // A 404 means nothing is published and is treated as "no update", not as an error.
                if (response.StatusCode == HttpStatusCode.NotFound) return null;
                // The manifest body is capped at 64 KiB, and a leading byte-order mark is removed
                // before parsing.
                m = Json.Deserialize<Manifest>(Encoding.UTF8.GetString(Read(response, 65536, cancel)).TrimStart('\ufeff'));
            }
            ValidateManifest(m);
            if (!Newer(m.version, Current)) return null;
            byte[] payload;
            // ResponseHeadersRead leaves the body unbuffered, so Read streams it against the
            // manifest's byte count.
            using (var response = client.GetAsync(new Uri(origin, m.url), HttpCompletionOption.ResponseHeadersRead, cancel).GetAwaiter().GetResult())
                payload = Read(response, m.bytes, cancel);
            // Read only caps the size, so a short body is caught by the exact length check, and
            // altered content by the hash.
            if (payload.LongLength != m.bytes || !string.Equals(Hash(payload), m.sha256, StringComparison.OrdinalIgnoreCase)) throw new Exception("Solo MSI checksum mismatch.");
            // Each run gets a new directory named "stage-" plus 32 hex characters, which is the
            // exact shape ValidatePlan later requires.
            var stage = Path.Combine(root, "stage-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(stage);
            var file = Path.Combine(stage, "update.msi");
            File.WriteAllBytes(file, payload);
            // The manifest copy is written only after the MSI's own properties match; Prepare
            // reads it back. On failure only the MSI file is removed, and the exception
            // propagates.
            try { ValidateMsi(file, m.version); File.WriteAllText(file + ".manifest.json", Json.Serialize(m)); return file; }
            catch { File.Delete(file); throw; }
        }
    }

    internal static bool Prepare(Uri unused, string[] args, CancellationToken cancel)
    {
        // The MSI installs to InstalledExe, so unattended updates are allowed only from that copy.
        if (!SamePath(Application.ExecutablePath, InstalledExe)) throw new Exception("Install Solo with its MSI before enabling unattended installation.");
        var stage = Stage(new Uri("https://solo-updates.example/"), UpdateRoot, cancel);
        if (stage == null) return false;
        var m = Json.Deserialize<Manifest>(File.ReadAllText(stage + ".manifest.json"));
        var plan = new Plan{stage=stage,target=InstalledExe,version=m.version,sha256=m.sha256,parent=Process.GetCurrentProcess().Id};
        // The helper executable and plan.json go into the same stage directory as update.msi, so
        // the helper does not run from the installed file the MSI replaces.
        var exe = Path.Combine(Path.GetDirectoryName(stage), "SoloUpdate.exe");
        var planFile = Path.Combine(Path.GetDirectoryName(stage), "plan.json");
        File.Copy(Application.ExecutablePath, exe, false);
        File.WriteAllText(planFile, Json.Serialize(plan));
        // This is the last point where cancellation is honoured, because once the helper starts,
        // the update proceeds independently of this process.
        cancel.ThrowIfCancellationRequested();
        Process.Start(new ProcessStartInfo(exe, "--apply-update " + Quote(planFile)) { UseShellExecute=false, CreateNoWindow=true, WindowStyle=ProcessWindowStyle.Hidden });
        return true;
    }

    /// <summary>
    /// Both paths are normalised to full form and compared case-insensitively, so relative or
    /// differently cased spellings of one file match.
    /// </summary>
    private static bool SamePath(string a, string b) { return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase); }
    /// <summary>
    /// Embedded double quotes are dropped, so the value cannot close the quoting early and split
    /// into extra arguments.
    /// </summary>
    private static string Quote(string s) { return "\"" + s.Replace("\"", "") + "\""; }

    internal static void ValidatePlan(Plan p, string planFile)
    {
        // The plan comes from disk, so every field is rechecked: a positive parent id, the fixed
        // install target, a version newer than this build's Current and a well-formed hash.
        if (p == null || p.parent <= 0 || !SamePath(p.target, InstalledExe) || !Newer(p.version, Current) ||
            !Regex.IsMatch(p.sha256 ?? "", @"\A[0-9a-fA-F]{64}\z")) throw new Exception("Invalid Solo update plan.");
        var dir = Path.GetDirectoryName(Path.GetFullPath(p.stage));
        if (!SamePath(Path.GetDirectoryName(dir), UpdateRoot) || !Regex.IsMatch(Path.GetFileName(dir), @"\Astage-[a-f0-9]{32}\z") || Path.GetFileName(p.stage) != "update.msi" ||
            !SamePath(planFile, Path.Combine(dir, "plan.json")) || (File.GetAttributes(dir) & FileAttributes.ReparsePoint) != 0)
            throw new Exception("Invalid Solo update staging path.");
    }

    internal static int Apply(string planFile)
    {
        // rooted becomes true only after the plan validates, so the error file and the restart
        // below happen only for a plan that passed.
        Plan p = null; var rooted = false;
        try {
            p = Json.Deserialize<Plan>(File.ReadAllText(planFile)); ValidatePlan(p, planFile); rooted = true;
            // The MSI sat on disk between Stage and Apply, so it is rehashed and its properties
            // are rechecked before installing.
            if (!string.Equals(Hash(File.ReadAllBytes(p.stage)), p.sha256, StringComparison.OrdinalIgnoreCase)) throw new Exception("Staged Solo MSI was changed.");
            ValidateMsi(p.stage, p.version);
            // If the parent already exited, GetProcessById throws ArgumentException, which is
            // swallowed so installation goes ahead. A parent still alive after 120 seconds aborts
            // the update instead. HasExited is polled, since Mono's WaitForExit returns at once for
            // a process that is not this one's child.
            try { using (var parent = Process.GetProcessById(p.parent)) { for (var until = DateTime.UtcNow.AddSeconds(120); !parent.HasExited && DateTime.UtcNow < until; ) Thread.Sleep(250); if (!parent.HasExited) throw new Exception("Solo did not close; update was not installed."); } } catch (ArgumentException) {}
            // msiexec is taken from the System folder and run with a silent UI (/qn), no reboot
            // and a verbose log beside the MSI.
            using (var process = Process.Start(new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "msiexec.exe"), "/i " + Quote(p.stage) + " /qn /norestart /l*v " + Quote(Path.Combine(Path.GetDirectoryName(p.stage), "install.log"))) { UseShellExecute=false, CreateNoWindow=true, WindowStyle=ProcessWindowStyle.Hidden })) {
                process.WaitForExit();
                // 3010 is Windows Installer's success-but-reboot-required code, so it counts as
                // success.
                if (process.ExitCode != 0 && process.ExitCode != 3010) throw new Exception("Solo MSI installation failed (" + process.ExitCode + "). Windows Installer retained or rolled back the prior installation; see install.log.");
            }
            // The app is relaunched in the tray with --skip-update.
            Start(); return 0;
        }
        catch (Exception e) {
            if (rooted) {
                // The message is kept in UpdateRoot for the app to find. The restart is best
                // effort, and its own failure is swallowed so the exit code stays 1.
                File.WriteAllText(Path.Combine(UpdateRoot, "last-error.txt"), e.Message);
                try { Start(); } catch {}
            }
            return 1;
        }
    }

    private static void Start() { Process.Start(new ProcessStartInfo(InstalledExe, "--tray --skip-update") { UseShellExecute=false, CreateNoWindow=true, WindowStyle=ProcessWindowStyle.Hidden }); }

    private static string Property(IntPtr db, string name)
    {
        // query is a one-field record that carries the property name into the parameterised
        // SELECT.
        IntPtr view = IntPtr.Zero, record = IntPtr.Zero, query = new IntPtr(MsiCreateRecord(1));
        try {
            // Any failed step, including no row for the name, throws, so an absent property never
            // reads as an empty string.
            if (query == IntPtr.Zero || MsiRecordSetString(query, 1, name) != 0 || MsiDatabaseOpenView(db, "SELECT `Value` FROM `Property` WHERE `Property` = ?", out view) != 0 || MsiViewExecute(view, query) != 0 || MsiViewFetch(view, out record) != 0)
                throw new Exception("Missing MSI identity.");
            // A value that does not fit the buffer makes MsiRecordGetString return nonzero, which
            // throws instead of truncating.
            uint n = 1023; var value = new StringBuilder(1024);
            if (MsiRecordGetString(record, 1, value, ref n) != 0) throw new Exception("Invalid MSI identity.");
            return value.ToString();
        } finally { if (record != IntPtr.Zero) MsiCloseHandle(record); if (view != IntPtr.Zero) MsiCloseHandle(view); if (query != IntPtr.Zero) MsiCloseHandle(query); }
    }

    internal static void ValidateMsi(string file, string version)
    {
        // A zero persist argument opens the database read-only. The handle is released in the
        // finally block even when a property check throws.
        IntPtr db; if (MsiOpenDatabase(file, IntPtr.Zero, out db) != 0) throw new Exception("Not a valid MSI package.");
        // The expected version drops the "S-" prefix, so "S-1.2.3" must match ProductVersion
        // "1.2.3".
        try { if (Property(db, "ProductName") != "Field Atlas Solo (Preview)" || !string.Equals(Property(db, "UpgradeCode").Trim('{', '}'), UpgradeCode, StringComparison.OrdinalIgnoreCase) || Property(db, "ProductVersion") != version.Substring(2)) throw new Exception("MSI is not the expected Solo release."); }
        finally { MsiCloseHandle(db); }
    }
}

internal static class SoloFirewall
{
    /// <summary>
    /// Relaunches this executable elevated through the runas verb and returns its exit code. Any
    /// launch failure, such as a declined elevation prompt, returns 1.
    /// </summary>
    internal static int Configure(bool enable)
    {
        try { using (var p = Process.Start(new ProcessStartInfo(Application.ExecutablePath, "--firewall-apply " + (enable ? "enable" : "disable")) { UseShellExecute=true, Verb="runas", WindowStyle=ProcessWindowStyle.Hidden })) { p.WaitForExit(); return p.ExitCode; } }
        catch { return 1; }
    }

    /// <summary>
    /// Returns 1 without elevation. Otherwise it returns PowerShell's exit code, which
    /// ErrorActionPreference Stop makes nonzero on any failing cmdlet.
    /// </summary>
    internal static int Apply(bool enable)
    {
        var principal = new System.Security.Principal.WindowsPrincipal(System.Security.Principal.WindowsIdentity.GetCurrent());
        if (!principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator)) return 1;
        // Single quotes are doubled so the path stays intact inside the script's single-quoted
        // literal.
        var program = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "runtime", "node.exe").Replace("'", "''");
        // Any existing rule with this name is removed first, with a missing rule ignored, so
        // enable replaces the rule and disable leaves none.
        var script = "$ErrorActionPreference='Stop'; Get-NetFirewallRule -Name 'FieldAtlasSolo-HomeNetwork' -ErrorAction SilentlyContinue | Remove-NetFirewallRule;";
        // The rule allows inbound TCP 4331 only on the Private profile, from the local subnet and
        // to the bundled node.exe.
        if (enable) script += "New-NetFirewallRule -Name 'FieldAtlasSolo-HomeNetwork' -DisplayName 'Field Atlas Solo home network' -Direction Inbound -Action Allow -Protocol TCP -LocalPort 4331 -Profile Private -RemoteAddress LocalSubnet -Program '" + program + "' | Out-Null;";
        // -EncodedCommand expects UTF-16LE Base64, which avoids command-line quoting of the
        // script.
        string encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
        using (var p = Process.Start(new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe"), "-NoProfile -NonInteractive -EncodedCommand " + encoded) { UseShellExecute=false, CreateNoWindow=true, WindowStyle=ProcessWindowStyle.Hidden })) { p.WaitForExit(); return p.ExitCode; }
    }
}

internal static class GameActivity
{
    static readonly object gate = new object();
    static DateTime checkedAt = DateTime.MinValue;
    static bool running;
    /// <summary>
    /// Replaceable detector; Running calls it at most once per two-second window.
    /// </summary>
    internal static Func<bool> Probe = Detect;
    internal static volatile bool ManualActive;

    internal static bool Running()
    {
        lock (gate) {
            // checkedAt starts at MinValue, so the first call probes. Calls at 0 s, 1.5 s and 2.5
            // s probe, reuse the cached value, then probe again.
            if (DateTime.UtcNow - checkedAt > TimeSpan.FromSeconds(2)) {
                running = Probe(); checkedAt = DateTime.UtcNow;
            }
            return running;
        }
    }

    static bool Detect()
    {
        try {
            foreach (var name in new[] { "EliteDangerous64", "EliteDangerous" }) {
                // Every returned Process is disposed before the result is used.
                var found = Process.GetProcessesByName(name); var any = found.Length > 0;
                foreach (var p in found) p.Dispose(); if (any) return true;
            }
            return false;
        } catch { return true; }
    }

    /// <summary>
    /// ManualActive short-circuits, so no probe runs while it is set.
    /// </summary>
    internal static string State { get { return ManualActive || Running() ? "active" : "sleeping"; } }
}

sealed class UploaderAutoUpdatePreference
{
    internal const string SupportedConsent = "2026-10-30-solo";
    internal bool Enabled;
    internal string ConsentVersion;

    internal static async Task<UploaderAutoUpdatePreference> Request(Uri origin, string key, bool? enabled = null, string consent = null, HttpMessageHandler handler = null)
    {
        // Same bare-root rule as Stage, except any HTTPS host is allowed.
        if (origin.UserInfo.Length > 0 || origin.AbsolutePath != "/" || origin.Query.Length > 0 ||
            origin.Fragment.Length > 0 || origin.Scheme != "https" && (origin.Scheme != "http" || !origin.IsLoopback))
            throw new Exception("Check the server address in Settings.");

        // Redirects are disabled unless the caller supplies its own handler.
        using (var client = new HttpClient(handler ?? new HttpClientHandler { AllowAutoRedirect = false }))
        {
            client.Timeout = TimeSpan.FromSeconds(12);
            // Responses over 16 KiB fail when read as a string.
            client.MaxResponseContentBufferSize = 16384;
            client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", key);
            var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
            // With no enabled value the call only reads the setting (GET); otherwise it POSTs
            // enabled together with the consent version.
            var method = enabled.HasValue ? HttpMethod.Post : HttpMethod.Get;
            using (var request = new HttpRequestMessage(method, new Uri(origin, "/api/journal-upload?action=auto-update")))
            {
                if (enabled.HasValue) request.Content = new StringContent(serializer.Serialize(new { enabled = enabled.Value, updateConsentVersion = consent }), System.Text.Encoding.UTF8, "application/json");
                using (var response = await client.SendAsync(request))
                {
                    if (!response.IsSuccessStatusCode) throw new Exception("The server could not confirm the update setting. Check your connection, key and server version.");
                    var body = serializer.Deserialize<Dictionary<string, object>>(await response.Content.ReadAsStringAsync());
                    object ok, value, requiredConsent;
                    // ok must be the boolean true, autoUpdateEnabled a boolean and
                    // updateConsentVersion a string. Anything else, such as the string "true",
                    // throws.
                    if (body == null || !body.TryGetValue("ok", out ok) || !object.Equals(ok, true) ||
                        !body.TryGetValue("autoUpdateEnabled", out value) || !(value is bool) ||
                        !body.TryGetValue("updateConsentVersion", out requiredConsent) || !(requiredConsent is string))
                        throw new Exception("Update setting unavailable. Update the server and try again.");
                    return new UploaderAutoUpdatePreference { Enabled = (bool)value, ConsentVersion = (string)requiredConsent };
                }
            }
        }
    }
}
