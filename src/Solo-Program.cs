/*
 * Starts a bundled node runtime running the engine script on a loopback port, waits until that
 * port's status endpoint names the started process, then runs the uploader hub against the
 * engine's configuration and shuts the engine down when the hub returns. Main also dispatches
 * helper modes by the first argument: applying updates, firewall setup, base64 data protection
 * over stdin and stdout, a sync worker fed JSON on its first input line, a folder picker and a
 * settings report. Each helper mode writes its result to stdout and returns an exit code.
 * SoloDesktop holds the state that Initialize sets (origin, bearer token, data root and the last
 * configuration read from the engine), which Settings, Save, Poll, RequestUpdate and SoloCloudFeed
 * read afterwards. Under Mono, named mutexes and events are emulated with files in the temp
 * folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class Solo
{
    /// <summary>
    /// Filled from the JSON on the first input line in --worker mode; its public fields receive the
    /// JSON properties of the same names.
    /// </summary>
    internal class WorkerConfig
    {
        public string origin;
        public string key;
        public string folder;
        public string data;
    }

    /// <summary>
    /// Returns an HRESULT, zero on success; the returned string buffer is allocated by the shell
    /// and must be released with FreeCoTaskMem, as DefaultJournalFolder does.
    /// </summary>
    [DllImport("shell32.dll")]
    private static extern int SHGetKnownFolderPath(
        [MarshalAs(UnmanagedType.LPStruct)] Guid folder,
        uint flags,
        IntPtr token,
        out IntPtr result);

    /// <summary>
    /// UTF8Encoding(false) writes no byte-order mark, so a caller reading a path or JSON from
    /// stdout gets no leading BOM; disposing the writer flushes it.
    /// </summary>
    private static void WriteUtf8(string value)
    {
        using (var stream = new StreamWriter(
            Console.OpenStandardOutput(),
            new UTF8Encoding(false)))
        {
            stream.Write(value);
        }
    }

    private static string DefaultJournalFolder()
    {
        // ED writes journals to the Saved Games folder. Resolve it through
        // the known-folder API, which Environment.SpecialFolder does not cover.
        IntPtr path = IntPtr.Zero;
        try
        {
            // Flags 0 and a zero token ask for the current user's folder; any nonzero HRESULT
            // falls through to the profile-based path below.
            if (SHGetKnownFolderPath(
                    new Guid("4C5C32FF-BB9D-43B0-B5B4-2D72E54EAAA4"), 0, IntPtr.Zero, out path) == 0)
            {
                return Path.Combine(
                    Marshal.PtrToStringUni(path), "Frontier Developments", "Elite Dangerous");
            }
        }
        finally
        {
            // Runs even after the return inside try, so the shell buffer is freed on both the
            // success and failure paths.
            if (path != IntPtr.Zero) Marshal.FreeCoTaskMem(path);
        }
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "Saved Games", "Frontier Developments", "Elite Dangerous");
    }

    [STAThread]
    private static int Main(string[] args)
    {
        try
        {
            // Applies to every later WebClient and HttpClient connection made by this process.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            // The helper modes are checked before the single-instance mutex is taken, so they can
            // run beside a desktop instance that is already open.
            if (args.Length == 2 && args[0] == "--apply-update")
            {
                return UploaderUpdate.Apply(args[1]);
            }
            if (args.Length == 2 && args[0] == "--configure-firewall")
            {
                return SoloFirewall.Configure(args[1] == "enable");
            }
            if (args.Length == 2 && args[0] == "--firewall-apply")
            {
                return SoloFirewall.Apply(args[1] == "enable");
            }
            if (args.Length > 0 && args[0].StartsWith("--vault-"))
            {
                // The update flow passes secrets between the two processes
                // on stdin: a command argument would be visible on the
                // process list.
                byte[] input = Convert.FromBase64String(Console.In.ReadToEnd().Trim());
                // Only the exact "--vault-protect" protects; any other --vault- argument
                // unprotects. CurrentUser scope means only the same Windows user can reverse the
                // result.
                byte[] output = args[0] == "--vault-protect"
                    ? ProtectedData.Protect(input, null, DataProtectionScope.CurrentUser)
                    : ProtectedData.Unprotect(input, null, DataProtectionScope.CurrentUser);
                Console.Out.Write(Convert.ToBase64String(output));
                return 0;
            }
            if (args.Length > 0 && args[0] == "--worker")
            {
                // Only the first input line is configuration; the rest of stdin is kept open as
                // the worker's lifetime signal.
                var boot = new JavaScriptSerializer().Deserialize<WorkerConfig>(Console.ReadLine());
                using (var worker = new CancellationTokenSource())
                using (new ThirdPartySync(new Uri(boot.origin), boot.key, boot.folder, boot.data,
                    "solo", worker.Token, true))
                {
                    // Blocks until the parent closes stdin; the token is then cancelled before the
                    // sync object is disposed by the using block.
                    Console.In.ReadToEnd();
                    worker.Cancel();
                }
                return 0;
            }
            string chooseInitial;
            if (args.Length > 0 && args[0] == "--choose-folder")
            {
                Application.EnableVisualStyles();
                // Example: an argument of C:\a\b\c where only C:\a exists walks up to C:\a\b, then
                // C:\a. If no ancestor exists, GetDirectoryName of a root returns null and the
                // picker gets an empty string.
                chooseInitial = args.Length > 1 && !string.IsNullOrEmpty(args[1])
                    ? args[1] : DefaultJournalFolder();
                // Open where the folder is, or its nearest existing parent.
                while (!Directory.Exists(chooseInitial) && !string.IsNullOrEmpty(chooseInitial))
                    chooseInitial = Path.GetDirectoryName(chooseInitial);
                WriteUtf8(JournalFolderPicker.Choose(chooseInitial ?? ""));
                return 0;
            }
            if (args.Length > 0 && args[0] == "--installation-settings")
            {
                string configured = "";
                // With --defaults-only the registry is skipped and journalFolder is reported as an
                // empty string.
                if (args.Length < 2 || args[1] != "--defaults-only")
                {
                    using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\FieldAtlasSolo"))
                    {
                        // Convert.ToString of null gives an empty string, so a missing key or
                        // value yields "".
                        configured = Convert.ToString(
                            key == null ? null : key.GetValue("JournalFolder"));
                    }
                }
                WriteUtf8(new JavaScriptSerializer().Serialize(new
                {
                    journalFolder = Environment.ExpandEnvironmentVariables(configured),
                    defaultJournalFolder = DefaultJournalFolder()
                }));
                return 0;
            }
            bool smoke = args.Length > 0 && args[0] == "--smoke-test";
            // Smoke mode is recognised only as the first argument, while preview, tray and
            // skip-update flags may appear anywhere.
            bool preview = Array.IndexOf(args, "--desktop-preview") >= 0;
            // The smoke test skips the conflict check, so it can run while a standalone uploader
            // is open.
            if (!smoke && SoloDesktop.UploaderConflict())
            {
                SoloDesktop.ConflictMessage();
                return 1;
            }
            Application.EnableVisualStyles();
            bool first;
            // Each mode has its own mutex name and port, so a smoke test or preview beside the
            // normal desktop instance is not treated as a second launch.
            string name = smoke ? @"Local\FieldAtlasSolo.SmokeTest" :
                    preview ? @"Local\FieldAtlasSolo.DesktopPreview" : @"Local\FieldAtlasSolo.Desktop";
            // first is true only when this call created the mutex; under Mono, Hold may set it to
            // false when another process holds the file lock.
            using (Mutex instance = new Mutex(true, name, out first))
            using (FileStream held = SoloDesktop.Hold(name, ref first))
            {
                string port = smoke ? "4338" : preview ? "4349" : "4329";
                string origin = "http://127.0.0.1:" + port + "/";
                if (!first)
                {
                    // A second smoke test fails instead of revealing anything.
                    if (smoke) return 1;
                    // A second launch reveals the browser and hub Solo already
                    // owns, instead of bouncing off an error dialog. The hub's settings path,
                    // and so its show event's name, comes from the same data root.
                    SoloDesktop.DataRoot = Environment.GetEnvironmentVariable("SOLO_DATA_DIR");
                    SoloDesktop.Reveal();
                    SoloDesktop.OpenPage(origin + "#overview");
                    return 0;
                }

                string root = AppDomain.CurrentDomain.BaseDirectory;
                string node = Path.Combine(root, "runtime", "node.exe");
                string script = Path.Combine(root, "app", "solo-start.mjs");

                // The script path is quoted so spaces in the install folder do not split it into
                // several arguments.
                ProcessStartInfo start = new ProcessStartInfo(node, "\"" + script + "\"");
                start.WorkingDirectory = root;
                start.UseShellExecute = false;
                start.CreateNoWindow = true;
                // Input is redirected so the launcher can send the "shutdown" line later.
                start.RedirectStandardInput = true;
                start.RedirectStandardOutput = true;
                start.RedirectStandardError = true;
                start.EnvironmentVariables["SOLO_MANAGED"] = "1";
                string desktopToken;
                // 32 random bytes give a 44-character base64 token. The engine receives it in
                // SOLO_DESKTOP_TOKEN, and Read later sends it as the bearer token; smoke mode
                // leaves it out.
                using (RandomNumberGenerator random = RandomNumberGenerator.Create())
                {
                    byte[] value = new byte[32];
                    random.GetBytes(value);
                    desktopToken = Convert.ToBase64String(value);
                }
                if (!smoke) start.EnvironmentVariables["SOLO_DESKTOP_TOKEN"] = desktopToken;
                start.EnvironmentVariables["SOLO_PORT"] = port;
                string healthProbe = origin + "api/solo/status";
                using (Process process = Process.Start(start))
                {
                    try
                    {
                        // Empty handlers with asynchronous reads keep draining both pipes, so the
                        // engine is not blocked writing to a full output buffer.
                        process.OutputDataReceived += delegate { };
                        process.ErrorDataReceived += delegate { };
                        process.BeginOutputReadLine();
                        process.BeginErrorReadLine();

                        bool running = false;
                        // At most 100 probes about 150 ms apart, roughly 15 seconds plus request
                        // time; the loop ends early if the engine exits.
                        for (int attempt = 0; attempt < 100 && !process.HasExited; attempt++)
                        {
                            try
                            {
                                using (System.Net.WebClient health = new System.Net.WebClient())
                                {
                                    string status = health.DownloadString(healthProbe);
                                    // Matching the process id ties the answer to the engine just
                                    // started rather than another server on the same port; the
                                    // trailing comma stops id 12 from matching 123.
                                    running = status.Contains("Field Atlas Solo") &&
                                        status.Contains("\"processId\":" + process.Id + ",");
                                }
                            }
                            catch
                            {
                            }
                            if (running) break;
                            Thread.Sleep(150);
                        }
                        // Caught by the outer handler, which shows the message only for a launch
                        // without arguments.
                        if (!running)
                        {
                            throw new Exception("Solo could not start. Its port may already be in use, or local storage could not be opened.");
                        }

                        if (smoke)
                        {
                            process.StandardInput.WriteLine("shutdown");
                            process.StandardInput.Close();
                            // After ten seconds without exit the engine is killed and the smoke
                            // test fails; otherwise the engine's own exit code is returned.
                            if (!process.WaitForExit(10000))
                            {
                                process.Kill();
                                return 1;
                            }
                            WriteUtf8("Solo launcher started its bundled engine and shut it down cleanly.\n");
                            return process.ExitCode;
                        }

                        // Uses the same environment variable as the second-launch path, so Reveal
                        // in a later launch derives the same hub identity.
                        string dataRoot = Environment.GetEnvironmentVariable("SOLO_DATA_DIR") ??
                            Path.Combine(Environment.GetFolderPath(
                                    Environment.SpecialFolder.LocalApplicationData),
                                "FieldAtlasSolo");
                        SoloDesktop.Initialize(origin, desktopToken, dataRoot);
                        // A --tray launch does not open the browser.
                        if (Array.IndexOf(args, "--tray") < 0)
                        {
                            SoloDesktop.OpenPage(origin + "#overview");
                        }

                        var uploaderArgs = new System.Collections.Generic.List<string> {
                            "--settings", UploaderSettings.DefaultPath,
                            "--state-dir", Path.Combine(dataRoot, "uploader")
                        };
                        if (Array.IndexOf(args, "--tray") >= 0)
                            uploaderArgs.Add("--tray");
                        if (Array.IndexOf(args, "--skip-update") >= 0)
                            uploaderArgs.Add("--skip-update");
                        // When the monitor reports update-ready, the hub is asked to stop. Launch
                        // then returns, the finally cancels the monitor, and the outer finally
                        // shuts the engine down.
                        using (var stop = new CancellationTokenSource())
                        using (new UploaderUpdateMonitor(new Uri(origin), SoloDesktop.Current.key,
                            uploaderArgs.ToArray(), stop.Token, true, delegate(string mode, string message) {
                                FieldAtlasUploader.Status(mode, message);
                                if (mode == "update-ready") FieldAtlasUploader.RequestStop();
                            }))
                        {
                            try
                            {
                                // The monitor's token is cancelled whether Launch returns or
                                // throws.
                                UploaderHub.Launch(uploaderArgs.ToArray());
                            }
                            finally { stop.Cancel(); }
                        }
                    }
                    finally
                    {
                        // Asks the engine to shut down via stdin, waits up to ten seconds, then
                        // kills it; a closed pipe is ignored so the wait still runs.
                        if (!process.HasExited)
                        {
                            try { process.StandardInput.WriteLine("shutdown"); process.StandardInput.Close(); }
                            catch { }
                            if (!process.WaitForExit(10000)) process.Kill();
                        }
                    }
                }
            }
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.ToString());
            // Only a plain launch with no arguments shows a dialog; helper modes report failures
            // on stderr and through the exit code.
            if (args.Length == 0)
            {
                MessageBox.Show(ex.Message, "Field Atlas Solo", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return 1;
        }
    }
}

internal static class SoloDesktop
{
    /// <summary>
    /// Mirrors the JSON from the desktop-config endpoint; key is the bearer token that Save and
    /// RequestUpdate send.
    /// </summary>
    internal sealed class Config
    {
        public string url;
        public string key;
        public string folder;
        public string cloudKey;
        public bool verbose;
        public bool demo;
    }

    /// <summary>
    /// Null until Initialize succeeds; Ready reports whether it has been set.
    /// </summary>
    internal static Config Current;
    internal static string Origin, Token, DataRoot;
    internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

    // Solo and the standalone hub are different shapes of the same uploader
    // and cannot run together on one save folder without duplicate uploads.
    internal static bool UploaderConflict()
    {
        // Each Process object is disposed. A process whose name or session cannot be read throws
        // and is skipped, so only readable processes in the current session count.
        foreach (Process process in Process.GetProcesses())
        {
            using (process)
            {
                try
                {
                    if (process.ProcessName.StartsWith("Field-Atlas-Uploader", StringComparison.OrdinalIgnoreCase) ||
                        process.ProcessName.StartsWith("FieldAtlasUploader", StringComparison.OrdinalIgnoreCase))
                    {
                        if (!process.HasExited &&
                            process.SessionId == Process.GetCurrentProcess().SessionId)
                            return true;
                    }
                }
                catch
                {
                }
            }
        }
        return false;
    }

    internal static void ConflictMessage()
    {
        MessageBox.Show(
            "Field Atlas Solo already includes the uploader. Exit the standalone " +
            "Field Atlas Uploader before running Solo. Solo will now close to " +
            "prevent duplicate uploads.", "Field Atlas clients cannot run together",
            MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    internal static void Reveal()
    {
        try
        {
            string id;
            using (var algorithm = SHA256.Create())
            {
                // The id is the 64-digit hex SHA-256 of the upper-cased settings path, so paths
                // differing only in case give the same event name.
                byte[] value = algorithm.ComputeHash(Encoding.UTF8.GetBytes(
                    UploaderSettings.DefaultPath.ToUpperInvariant()));
                id = BitConverter.ToString(value).Replace("-", "");
            }
            // Signal only writes a file under Mono; on Windows, OpenExisting throws when no hub
            // created the event, and the catch below absorbs it.
            Signal("Local\\FieldAtlasHubShow-" + id);
            using (var wake = EventWaitHandle.OpenExisting("Local\\FieldAtlasHubShow-" + id))
            {
                wake.Set();
            }
        }
        catch
        {
            // No hub instance for this configuration: the launch is then
            // a no-op.
        }
    }

    internal static bool Ready { get { return Current != null; } }

    // Whether the program runs under Mono, whose differences from Windows a few places allow for.
    internal static readonly bool Mono = Type.GetType("Mono.Runtime") != null;

    // Mono keeps named mutexes and events inside one process. There a file named after the
    // object, in the temp folder, stands for it across processes: a lock on the file holds the
    // mutex, and the file's presence sets the event.
    static string Named(string name) { return Path.Combine(Path.GetTempPath(), Environment.UserName + "-" + name.Replace(@"Local\", "")); }

    // Under Mono, an owner of the named mutex also takes its file lock, and is no owner when
    // another process holds it. The lock lasts until the returned file is disposed.
    internal static FileStream Hold(string name, ref bool owner)
    {
        // Windows and non-owners get null, which the using in Main disposes harmlessly.
        if (!owner || !Mono) return null;
        var file = new FileStream(Named(name), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
        // Locks the first byte; an IOException means another process holds it, so this launch is
        // downgraded to a second instance.
        try { file.Lock(0, 1); return file; }
        catch (IOException) { file.Dispose(); owner = false; return null; }
    }

    /// <summary>
    /// Only the file's presence matters, so it is written empty.
    /// </summary>
    internal static void Signal(string name) { if (Mono) File.WriteAllText(Named(name), ""); }

    // Whether the named event was set from another process under Mono; reading resets it.
    internal static bool Signalled(string name)
    {
        if (!Mono || !File.Exists(Named(name))) return false;
        // Deleting the file consumes the signal, so one Signal is seen by one Signalled call.
        File.Delete(Named(name));
        return true;
    }

    // Mono's shell execute does not hand a URL to the desktop's opener, so there the opener
    // (xdg-open) is started with it.
    internal static void OpenPage(string url)
    {
        // The URL is quoted so the opener receives it as one argument.
        if (!Mono) Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        else Process.Start(new ProcessStartInfo("xdg-open", "\"" + url + "\"") { UseShellExecute = false });
    }

    private static Config Read()
    {
        // Redirects are not followed; a 3xx answer therefore fails EnsureSuccessStatusCode instead
        // of being fetched elsewhere.
        using (var client = new System.Net.Http.HttpClient(
            new System.Net.Http.HttpClientHandler { AllowAutoRedirect = false })
        {
            Timeout = TimeSpan.FromSeconds(5)
        })
        {
            client.DefaultRequestHeaders.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", Token);
            using (System.Net.Http.HttpResponseMessage response =
                   client.GetAsync(Origin + "api/solo/desktop-config").GetAwaiter().GetResult())
            {
                response.EnsureSuccessStatusCode();
                return Json.Deserialize<Config>(
                    response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
            }
        }
    }

    internal static void Initialize(string origin, string token, string data)
    {
        Origin = origin; Token = token; DataRoot = data;
        // A failed read throws out of Initialize, and Main then stops and shuts the engine down.
        Current = Read();
        // Creates the settings folder and an empty JSON object file only when missing; an existing
        // file is left as it is.
        Directory.CreateDirectory(Path.GetDirectoryName(UploaderSettings.DefaultPath));
        if (!File.Exists(UploaderSettings.DefaultPath))
            File.WriteAllText(UploaderSettings.DefaultPath, "{}");
    }

    internal static UploaderSettings Settings()
    {
        // Copied to a local so a concurrent Poll replacing Current cannot mix values from two
        // configurations.
        Config item = Current;
        return new UploaderSettings
        {
            Url = item.url,
            ApiKey = item.key,
            JournalPath = item.folder,
            VerboseLogging = item.verbose
        };
    }

    internal static void Save(UploaderSettings settings)
    {
        using (var client = new System.Net.Http.HttpClient(
            new System.Net.Http.HttpClientHandler { AllowAutoRedirect = false })
        {
            Timeout = TimeSpan.FromSeconds(120)
        })
        {
            client.DefaultRequestHeaders.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", Current.key);
            using (var body = new System.Net.Http.StringContent(Json.Serialize(new {
                journalFolder = settings.Folder,
                verboseLogging = settings.VerboseLogging
            }), Encoding.UTF8, "application/json"))
            using (System.Net.Http.HttpResponseMessage response =
                   client.PostAsync(Origin + "api/solo/desktop-settings", body).GetAwaiter().GetResult())
            {
                // A failure leaves Current unchanged; on success Current is re-read so it holds
                // the values the engine actually stored.
                if (!response.IsSuccessStatusCode)
                    throw new Exception("Solo could not save this journal folder. Check the folder and try again.");
            }
        }
        Current = Read();
    }

    /// <summary>
    /// Async void: every failure, including a non-success status, ends in the second message box
    /// rather than reaching the caller.
    /// </summary>
    internal static async void RequestUpdate()
    {
        try
        {
            using (var client = new System.Net.Http.HttpClient(
                new System.Net.Http.HttpClientHandler { AllowAutoRedirect = false })
            { Timeout = TimeSpan.FromSeconds(5) })
            using (var body = new System.Net.Http.StringContent("{}"))
            {
                client.DefaultRequestHeaders.Authorization =
                    new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", Current.key);
                using (System.Net.Http.HttpResponseMessage response = await client.PostAsync(
                    Origin + "api/journal-upload?action=update-client", body))
                    response.EnsureSuccessStatusCode();
            }
            MessageBox.Show("Solo will check its MSI channel shortly. If a newer version is available, it will close, install and restart. Your settings and journals are retained.", "Update Solo");
        }
        catch { MessageBox.Show("Solo could not request an update. Please try again.", "Update Solo"); }
    }

    private static DateTime next = DateTime.MinValue;
    private static bool polling;

    internal static async void Poll(Form hub, Action changed)
    {
        // Throttles reads: none overlap, and a new one starts at most every five seconds. Example:
        // a call at 0 s starts a read, a call at 2 s returns at once, and a call at 6 s reads
        // again if the first has finished.
        if (polling || DateTime.UtcNow < next) return;
        polling = true;
        // Set before the read, so a failed read also waits five seconds before the next try.
        next = DateTime.UtcNow.AddSeconds(5);
        try
        {
            Config item = await System.Threading.Tasks.Task.Run(delegate { return Read(); });
            // A disposed hub gets no update and Current is kept.
            if (hub.IsDisposed) return;
            // Only folder, verbose or cloudKey changes call changed; other fields replace Current
            // silently.
            bool notify = item.folder != Current.folder ||
                item.verbose != Current.verbose || item.cloudKey != Current.cloudKey;
            Current = item;
            if (notify) changed();
        }
        catch { }
        finally { polling = false; }
    }
}

internal sealed class SoloCloudFeed : IDisposable
{
    /// <summary>
    /// Stays null for a dormant feed, which makes Pump and Dispose no-ops.
    /// </summary>
    private readonly ExplorerFeed feed;

    // Field Atlas Solo delivers its shared EDFA feature through this one
    // object. A missing key or a demo configuration is an inert dormant feed.
    internal SoloCloudFeed(string folder, System.Threading.CancellationToken token, bool background)
    {
        // Current is read once here, so a later change to cloudKey does not affect an existing
        // instance; a null Current also leaves the feed dormant.
        SoloDesktop.Config cloud = SoloDesktop.Current;
        if (cloud != null && !cloud.demo && !string.IsNullOrEmpty(cloud.cloudKey))
        {
            feed = new ExplorerFeed(new Uri("https://cloud-feed.example/"), cloud.cloudKey, folder,
                token, background, delegate(string message) {
                    // Feed messages go to the uploader console with a fixed prefix.
                    UploaderLog.ConsoleLine("EDFA live sync: " + message);
                });
        }
    }

    internal void Pump() { if (feed != null) feed.Pump(); }
    public void Dispose() { if (feed != null) feed.Dispose(); }
}
