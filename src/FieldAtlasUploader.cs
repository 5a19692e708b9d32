/*
 * Checks a server and uploads newline-delimited journal files from a folder, skipping files that
 * have not changed since the last pass. Main either applies an update, runs one pass in this
 * process or starts the hub. Execute wraps Run and turns any exception into a status report and an
 * exit code. Run validates the settings and takes a named mutex for the server, key and folder
 * identity. It loads a checkpoint of per-file markers, then loops: a GET confirms the connection,
 * each changed file's complete lines are POSTed, the checkpoint is saved, and the loop waits.
 * Other threads use the shared static Stop, Wake and Cancel to end a run or trigger a manual pass,
 * and ResetRun rearms them before a new run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Speech.Synthesis;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
class FieldAtlasUploader
{
    /// <summary>
    /// Stop makes the loop's checks exit, cancelling the token aborts in-flight requests and the
    /// feeds, and Wake ends a pending wait or WaitForGame at once.
    /// </summary>
    internal static void RequestStop()
    {
        Stop.Set(); Cancel.Cancel(); Wake.Set();
    }
    /// <summary>
    /// The flag is taken by the next loop iteration through Interlocked.Exchange, and Wake cuts the
    /// current wait short so that the pass starts without delay.
    /// </summary>
    internal static void RequestManualSync()
    {
        Interlocked.Exchange(ref manualSync, 1); Wake.Set();
    }
    internal static void SyncNow() { RequestManualSync(); }
    /// <summary>
    /// Rearms the shared state after a stopped run: it clears a pending manual request, resets both
    /// events and replaces the token source, because a cancelled source cannot be reused. Call it
    /// only when no run still uses Cancel, since the old source is disposed here.
    /// </summary>
    internal static void ResetRun()
    {
        Interlocked.Exchange(ref manualSync, 0);
        GameActivity.ManualActive = false;
        Stop.Reset(); Wake.Reset(); Cancel.Dispose();
        Cancel = new System.Threading.CancellationTokenSource();
    }
    /// <summary>
    /// Holds 1 while a manual pass has been requested and not yet taken. It is accessed through
    /// Interlocked because the request methods run on other threads.
    /// </summary>
    static int manualSync;
    /// <summary>
    /// Logs the pair first, then forwards it to Status, which does nothing until a caller assigns
    /// it.
    /// </summary>
    static void ReportStatus(string state, string message)
    {
        UploaderLog.Write(state, message);
        Status(state, message);
    }
    /// <summary>
    /// Does the same as ReportStatus and also echoes the message to the console.
    /// </summary>
    static void Report(string state, string message)
    {
        Console.WriteLine(message); ReportStatus(state, message);
    }
    /// <summary>
    /// Returns true and clears every file marker when the reply carries a non-blank
    /// journalReplayToken that differs from the stored one, so the next pass re-uploads all
    /// journals. A missing, non-string, blank or already applied token leaves the checkpoint
    /// untouched. Example: stored null with reply "r2" clears the markers and stores "r2"; a later
    /// reply of "r2" returns false.
    /// </summary>
    internal static bool ApplyJournalReplay(Checkpoint checkpoint,
        Dictionary<string, object> reply)
    {
        object token;
        if (!reply.TryGetValue("journalReplayToken", out token) || !(token is string)
            || string.IsNullOrWhiteSpace((string)token)
            || checkpoint.journalReplayToken == (string)token)
            return false;
        checkpoint.files.Clear();
        checkpoint.journalReplayToken = (string)token;
        return true;
    }
    /// <summary>
    /// BitConverter emits uppercase hex pairs joined by dashes, so removing the dashes leaves 64
    /// uppercase hex digits.
    /// </summary>
    static string Hash(byte[] bytes)
    {
        using (var sha = SHA256.Create())
        {
            return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "");
        }
    }

    /// <summary>
    /// Writes to a .tmp sibling first, then swaps it in with File.Replace, or moves it when no
    /// checkpoint exists yet. A failed write therefore leaves the previous checkpoint file as it
    /// was.
    /// </summary>
    static void Save(string file, Checkpoint checkpoint)
    {
        File.WriteAllText(file + ".tmp", Json.Serialize(checkpoint), new UTF8Encoding(false));
        if (File.Exists(file)) File.Replace(file + ".tmp", file, null);
        else File.Move(file + ".tmp", file);
    }
    /// <summary>
    /// Ignores blank lines and lines starting with # or ;. It throws on a missing file, on a line
    /// with no = or with = first, on any name other than the three settings, and on a repeated
    /// name. The dictionary ignores case, but the name check does not, so lowercase names are
    /// rejected.
    /// </summary>
    internal static Dictionary<string, string> ReadConfig(string file)
    {
        if (!File.Exists(file))
            throw new Exception("Configuration missing. Put Field-Atlas-Uploader.conf beside the EXE.");
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in File.ReadAllLines(file))
        {
            var line = raw.Trim(); if (line == "" || line.StartsWith("#") || line.StartsWith(";")) continue;
            var split = line.IndexOf('=');
            if (split < 1) throw new Exception("Invalid configuration: use NAME=value on each line.");
            var name = line.Substring(0, split).Trim(); var value = line.Substring(split + 1).Trim();
            if (name != "FIELD_ATLAS_URL" && name != "FIELD_ATLAS_API_KEY" && name != "JOURNAL_PATH")
                throw new Exception("Unknown setting in configuration.");
            if (values.ContainsKey(name)) throw new Exception("Duplicate setting in configuration.");
            // Strips one pair of matching outer quotes. Mismatched outer quotes such as "a' are
            // kept, and so are inner quotes.
            if (value.Length >= 2 && value[0] == '"' && value[value.Length - 1] == '"') value = value.Substring(1, value.Length - 2);
            else if (value.Length >= 2 && value[0] == '\'' && value[value.Length - 1] == '\'') value = value.Substring(1, value.Length - 2);
            values.Add(name, value);
        }
        return values;
    }
    /// <summary>
    /// Returns an empty string for a missing setting, so callers can validate it with ordinary
    /// string checks.
    /// </summary>
    static string Get(Dictionary<string, string> values, string name)
    {
        string value;
        if (!values.TryGetValue(name, out value)) return "";
        return value;
    }
    /// <summary>
    /// Returns true only when every non-blank line among the first count bytes parses as a JSON
    /// object whose string event is Fileheader, Friends or Shutdown, and at least one Fileheader
    /// appears. Any other event, a malformed line, or invalid UTF-8 (the strict decoder throws)
    /// gives false, so the file gets uploaded. Example: Fileheader plus Friends gives true, while
    /// Friends alone gives false.
    /// </summary>
    static bool MenuOnly(byte[] bytes, int count)
    {
        try
        {
            bool sawHeader = false;
            using (var lines = new StreamReader(new MemoryStream(bytes, 0, count),
                new UTF8Encoding(false, true), true))
            {
                string line;
                while ((line = lines.ReadLine()) != null)
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    var parsed = Json.Deserialize<Dictionary<string, object>>(line);
                    object value;
                    if (parsed == null || !parsed.TryGetValue("event", out value)
                        || !(value is string)) return false;
                    var eventName = (string)value;
                    if (eventName == "Fileheader") sawHeader = true;
                    else if (eventName != "Friends" && eventName != "Shutdown") return false;
                }
            }
            return sawHeader;
        }
        catch { return false; }
    }
    /// <summary>
    /// Parses server replies and reads and writes the checkpoint file.
    /// </summary>
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

    /// <summary>
    /// Requires 3 to 40 characters: a lowercase letter or digit, then 2 to 39 lowercase letters,
    /// digits, _, . or -. On a match it returns the origin's authority plus /#overview; otherwise
    /// it returns an empty string.
    /// </summary>
    internal static string AccountPage(Uri origin, string username, string homePath)
    {
        if (!Regex.IsMatch(username ?? "", @"\A[a-z0-9][a-z0-9_.-]{2,39}\z"))
            return "";
        return origin.GetLeftPart(UriPartial.Authority) + "/#overview";
    }
    /// <summary>
    /// No failure gives online. A failure whose follow-up check reached the server gives pending,
    /// and a failure with the server unreachable gives retry.
    /// </summary>
    internal static string CycleState(bool failed, bool verified)
    {
        return failed ? (verified ? "pending" : "retry") : "online";
    }

    /// <summary>
    /// A 401 throws UnauthorizedAccessException, which the loop treats as fatal after disabling
    /// third-party sync. Any other non-success status throws a plain Exception, whose message uses
    /// the body's error string flattened to one line and cut to 240 characters, or else a fallback
    /// worded by the upload flag. A success body must be a JSON object whose ok is exactly boolean
    /// true.
    /// </summary>
    static Dictionary<string, object> Check(HttpResponseMessage response,
        bool upload = true)
    {
        if (response.StatusCode == HttpStatusCode.Unauthorized)
            throw new UnauthorizedAccessException("Upload key revoked or account disabled. Create a key in Config & Link and update it in Settings.");
        if (!response.IsSuccessStatusCode)
        {
            string detail = "";
            // A body that is not JSON, or that has no error string, is ignored so that the status
            // code is still reported.
            try
            {
                var body = Json.Deserialize<Dictionary<string, object>>(
                    response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
                object error;
                if (body != null && body.TryGetValue("error", out error)
                    && error is string)
                {
                    detail = ((string)error).Replace("\r", " ").Replace("\n", " ");
                    if (detail.Length > 240) detail = detail.Substring(0, 240);
                }
            }
            catch { }
            throw new Exception("Server returned HTTP " + (int)response.StatusCode
                + ". " + (detail.Length > 0 ? detail
                : upload ? "Upload was not acknowledged; will retry."
                : "Connection check was not acknowledged; will retry."));
        }
        var payload = Json.Deserialize<Dictionary<string, object>>(
            response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
        if (payload == null || !payload.ContainsKey("ok") || !object.Equals(payload["ok"], true))
            throw new Exception(upload ? "Server did not acknowledge the upload." : "Server did not acknowledge the connection check.");
        return payload;
    }
    /// <summary>
    /// identity ties the checkpoint to one server, key and folder. files maps each file name to a
    /// "length:ticks" marker of the version last recorded, and journalReplayToken is the last
    /// replay request applied.
    /// </summary>
    public class Checkpoint
    {
        public string identity;
        public string journalReplayToken;
        public Dictionary<string, string> files = new Dictionary<string, string>();
    }
    /// <summary>
    /// --apply-update with exactly one path runs the updater, and --once or --live-once runs a
    /// single pass here. Any other arguments start the hub.
    /// </summary>
    [STAThread]
    static int Main(string[] args)
    {
        if (args.Length == 2 && args[0] == "--apply-update")
            return UploaderUpdate.Apply(args[1]);
        if (args.Contains("--once") || args.Contains("--live-once"))
        {
            return Execute(args, true);
        }
        return UploaderHub.Launch(args);
    }
    /// <summary>
    /// After logging, a pending stop request returns 0 without a report. Plain Exception and
    /// UnauthorizedAccessException messages are shown to the user as they are, any other type gets
    /// a generic message, and the result is 1.
    /// </summary>
    internal static int Execute(string[] args, bool once)
    {
        try { return Run(args, once); }
        catch (Exception error)
        {
            UploaderLog.Exception("Uploader stopped", error);
            if (Stop.WaitOne(0)) return 0;
            Report("attention", error.GetType() == typeof(Exception)
                || error is UnauthorizedAccessException ? error.Message :
                "Uploader could not continue. Check configuration, folder access and connection.");
            return 1;
        }
    }
    /// <summary>
    /// Loops until Stop is set, or for a single pass when once is true. It returns 0 on success or
    /// stop, and 1 when a once pass failed.
    /// </summary>
    static int Run(string[] args, bool once)
    {
        string configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Field-Atlas-Uploader.conf");
        string stateRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FieldAtlasUploader");
        // Flags may appear in any order. --settings, --config and --state-dir consume the next
        // argument; any other argument, or one of those three without a value, throws the usage
        // message.
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--live-once" || args[i] == "--once" || args[i] == "--tray" || args[i] == "--skip-update") continue;
            if (args[i] == "--settings" && i + 1 < args.Length) { i++; continue; }
            if ((args[i] == "--config" || args[i] == "--state-dir") && i + 1 < args.Length)
            {
                var name = args[i++];
                if (name == "--config") configPath = args[i];
                else stateRoot = args[i];
                continue;
            }
            throw new Exception("Usage: Field-Atlas-Uploader.exe " + "[--once] [--config path] [--state-dir path]");
        }
        if (SoloDesktop.Ready && string.IsNullOrEmpty(SoloDesktop.Current.folder))
            throw new Exception("Choose your journal folder in Settings or Config & Link.");
        // A config file is read only when --config was given. Otherwise the saved settings also
        // set the log's commander name, its verbosity and the secret it hides.
        var values = !args.Contains("--config") ? null : ReadConfig(configPath);
        if (values == null)
        {
            var saved = UploaderSettings.Load(
                UploaderSettings.Option(args, "--settings", UploaderSettings.DefaultPath),
                configPath);
            UploaderLog.SetCommander(JournalFiles.CommanderName(saved.Folder));
            UploaderLog.Configure(saved.VerboseLogging, saved.ApiKey);
            values = new Dictionary<string, string> {
                { "FIELD_ATLAS_URL", saved.Url }, { "FIELD_ATLAS_API_KEY", saved.ApiKey },
                { "JOURNAL_PATH", saved.JournalPath } };
        }
        // Trailing slashes are trimmed and MigrateOrigin is applied before validation.
        string url = UploaderSettings.MigrateOrigin(Get(values, "FIELD_ATLAS_URL").TrimEnd('/'));
        string key = Get(values, "FIELD_ATLAS_API_KEY");
        string folder = Get(values, "JOURNAL_PATH");
        UploaderLog.Secret(key);
        ThirdPartySync.AutomaticWorkAllowed = () => GameActivity.Running();
        ThirdPartySync.Diagnostic = UploaderLog.Write;
        ThirdPartySync.RememberSecret = UploaderLog.Secret;
        Uri origin;
        if (!Uri.TryCreate(url, UriKind.Absolute, out origin) || origin.UserInfo.Length > 0 || origin.Query.Length > 0 || origin.Fragment.Length > 0 || origin.AbsolutePath != "/" || (origin.Scheme != "https" && !(origin.Scheme == "http" && (origin.Host == "localhost" || origin.Host == "127.0.0.1"))))
            throw new Exception("Set FIELD_ATLAS_URL to an HTTPS origin without a path. HTTP is only allowed for localhost.");
        // The key must be fa_journal_ followed by exactly 43 letters, digits, _ or - characters.
        if (!Regex.IsMatch(key, @"\Afa_journal_[A-Za-z0-9_-]{43}\z")) throw new Exception("Paste your personal upload key into Settings (FIELD_ATLAS_API_KEY for legacy clients).");
        // An empty path falls back to the game's default journal folder under the profile's Saved
        // Games.
        if (folder.Length == 0) folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), @"Saved Games\Frontier Developments\Elite Dangerous");
        if (!Directory.Exists(folder)) throw new Exception("Journal folder not found. Choose the journal folder in Settings.");
        UploaderLog.SetCommander(JournalFiles.CommanderName(folder));
        // The SHA-256 of state origin, key and full folder path, joined by |. Changing any of the
        // three selects a fresh checkpoint and a different mutex name.
        string identity = Hash(Encoding.UTF8.GetBytes(UploaderSettings.StateOrigin(origin.GetLeftPart(UriPartial.Authority)) + "|" + key + "|" + Path.GetFullPath(folder)));
        // Local\ scopes the mutex to the session, and WaitOne(0) tries once without blocking. A
        // mutex abandoned by a process that exited without releasing it still grants ownership.
        using (var mutex = new Mutex(false, @"Local\FieldAtlasUploader-" + identity))
        {
            bool owned; try { owned = mutex.WaitOne(0); }
            catch (AbandonedMutexException) { owned = true; }
            if (!owned) throw new Exception("This journal uploader is already running.");
            try
            {
                Directory.CreateDirectory(stateRoot);
                // A checkpoint for another identity, one without files, or one that fails to parse
                // is replaced by an empty one, so every journal is sent again.
                string checkpointFile = Path.Combine(stateRoot, "checkpoint.json"); var checkpoint = new Checkpoint { identity = identity };
                if (File.Exists(checkpointFile))
                    try
                    {
                        var saved = Json.Deserialize<Checkpoint>(File.ReadAllText(checkpointFile));
                        if (saved.identity == identity && saved.files != null) checkpoint = saved;
                    }
                    catch { UploaderLog.ConsoleLine("Checkpoint could not be read; safe replay will rebuild it."); }
                // Sets the protocol process-wide before any client is created.
                ServicePointManager.SecurityProtocol =
                    SecurityProtocolType.Tls12;
                // Ctrl+C becomes a stop request instead of ending the process, so the loop exits
                // and finally releases the mutex.
                Console.CancelKeyPress += delegate (object s, ConsoleCancelEventArgs e) { e.Cancel = true; Stop.Set(); };
                // Redirects are not followed: a 3xx reply is not a success, so Check throws. Each
                // request is limited to 120 seconds, and the feeds share Cancel.Token.
                using (var handler = new HttpClientHandler { AllowAutoRedirect = false })
                using (var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(120) })
                using (var thirdParties = new ThirdPartySync(origin, key, folder,
                    stateRoot, identity, Cancel.Token, !once))
                using (var solo = new SoloCloudFeed(folder, Cancel.Token, !once))
                using (var explorer = new ExplorerFeed(origin, key, folder, Cancel.Token, !once,
                    message => Report("live-retry", message)))
                {
                http.DefaultRequestHeaders.Add("X-Field-Atlas-Version", "S-1.0.0");
                http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", key);
                // The key now lives only in the Authorization header, so the local copy and the
                // settings dictionary are cleared.
                key = null; values.Clear();
                string endpoint = origin.GetLeftPart(UriPartial.Authority) + "/api/journal-upload";
                UploaderLog.ConsoleLine("Field Atlas journal uploader S-1.0.0\nYour browser can be closed.\nExisting journals are sent on first run; changed files are sent afterwards.");
                while (true)
                {
                    // once forces a manual pass on every iteration. Otherwise the flag is taken
                    // atomically, so one request yields one manual pass.
                    bool manual = once || Interlocked.Exchange(ref
                        manualSync, 0) == 1;
                    GameActivity.ManualActive = manual;
                    // With no manual request and the game not running, the pass only checks the
                    // server and uploads nothing.
                    bool heartbeat = !manual
                        && !GameActivity.Running();
                    bool failed = false, online = false;
                    string failureText = "";
                    try
                    {
                        ReportStatus(heartbeat ? "heartbeat" : "connecting",
                            heartbeat ? "Game closed. Checking client heartbeat."
                            : "Checking connection");
                        // Removing before adding replaces the value, because Add alone would
                        // append a second value to the shared client's headers.
                        http.DefaultRequestHeaders.Remove(
                            "X-Field-Atlas-Client-State");
                        http.DefaultRequestHeaders.Add("X-Field-Atlas-Client-State",
                            heartbeat ? "sleeping" : "active");
                        // This GET is the connection check, and its reply also carries the server
                        // version, the replay token and the account details.
                        using (var status = http.GetAsync(endpoint, Cancel.Token).GetAwaiter().GetResult())
                        {
                            var info = Check(status, false); online = true;
                            object serverVersion;
                            ReportStatus("server-version", info.TryGetValue(
                                "serverVersion", out serverVersion)
                                && serverVersion is string
                                ? (string)serverVersion : "Unknown (older server)");
                            // A new token clears the markers and is saved at once, so the
                            // re-upload still happens after a restart.
                            if (ApplyJournalReplay(checkpoint, info))
                            {
                                Save(checkpointFile, checkpoint);
                                Report("connecting", "Rebuilding running unsold balances from existing journals.");
                            }
                            // Only a username matching the account pattern is shown, and home
                            // stays null unless homePath is a string.
                            string account = ""; string home = null;
                            object accountObject;
                            if (info.TryGetValue("account",
                                out accountObject))
                            {
                                var accountValues = accountObject as
                                    Dictionary<string, object>;
                                object username;
                                if (accountValues != null && accountValues.TryGetValue("username",
                                    out username) && username is string && Regex.IsMatch((string)username, @"\A[a-z0-9][a-z0-9_.-]{2,39}\z"))
                                    account = (string)username;
                                object homePath;
                                if (accountValues != null && accountValues.TryGetValue("homePath", out homePath))
                                    home = homePath as string;
                            }
                            ReportStatus("account", account);
                            ReportStatus("account-page",
                                AccountPage(origin, account, home));
                            if (once) UploaderLog.ConsoleLine(account.Length > 0
                                ? "Connected account: " + account
                                : "Account name unavailable. Update the Field Atlas server to display it.");
                        }
                        // Waits up to 30 seconds for the game, a manual request or a stop, then
                        // starts the next iteration without uploading.
                        if (heartbeat)
                        {
                            ReportStatus("sleeping",
                                "Elite Dangerous is closed. Journal uploads are paused; Sync now runs one manual pass.");
                            WaitForGame(); continue;
                        }
                        ReportStatus("online", "Connected. Checking journals.");
                        // explorer.Pump runs only on manual passes. --live-once pumps the solo
                        // feed once and returns before any journal upload.
                        if (manual) explorer.Pump();
                        if (args.Contains("--live-once"))
                        {
                            solo.Pump();
                            return 0;
                        }
                        // The loop leaves early on a stop request, or when an automatic pass sees
                        // that the game has closed.
                        var eligible = JournalFiles.Ordered(folder);
                        foreach (var path in eligible)
                        {
                            if (Stop.WaitOne(0)) break;
                            if (!manual && !GameActivity.Running()) break;
                            string name = Path.GetFileName(path);
                            try
                            {
                            var info = new FileInfo(path);
                            long length = info.Length;
                            // Pairs the size with the last write time; a matching marker skips the
                            // file without reading it. Example: 2048 bytes at ticks
                            // 638000000000000000 gives "2048:638000000000000000".
                            string marker = length + ":" + info.LastWriteTimeUtc.Ticks;
                            string previous;
                            if (checkpoint.files.TryGetValue(name, out previous) && previous == marker) continue;
                            int count = 0;
                            byte[] bytes;
                            // Sharing ReadWrite and Delete lets the file open while another
                            // process still writes to it. Files over 64 MiB throw before the
                            // buffer is allocated, and the read loop stops at end of stream, so
                            // count can end up lower than the buffer size.
                            using (var stream = new FileStream(path,
                                FileMode.Open, FileAccess.Read,
                                FileShare.ReadWrite | FileShare.Delete))
                            {
                                if (stream.Length > 67108864L)
                                    throw new Exception("Journal exceeds 64 MiB; use manual import.");
                                bytes = new byte[(int)stream.Length];
                                while (count < bytes.Length)
                                {
                                    int read = stream.Read(bytes, count,
                                        bytes.Length - count);
                                    if (read == 0) break; count += read;
                                }
                            }
                            // Only bytes up to and including the last newline (byte 10) are used,
                            // so a partly written final line waits for a later pass. A file with
                            // no newline is skipped without a marker. Example: count 100 with the
                            // last newline at index 89 sends 90 bytes.
                            int end = count - 1;
                            while (end >= 0 && bytes[end] != 10) end--;
                            if (end < 0) continue;
                            // A menu-only file is marked only when the scanned bytes are the whole
                            // file as measured for the marker. A file that is still growing or
                            // ends mid-line stays unmarked and is checked again.
                            if (MenuOnly(bytes, end + 1))
                            {
                                if (end + 1 == count && count == length)
                                {
                                    checkpoint.files[name] = marker; Save(checkpointFile, checkpoint);
                                    Report("skipped", "Skipped " + name + " - no commander session (startup/menu only).");
                                }
                                continue;
                            }
                            ReportStatus("uploading", name);
                            // Sends the complete lines as NDJSON with the escaped file name in the
                            // query, and Check throws unless the reply has ok true.
                            using (var content = new ByteArrayContent(bytes, 0, end + 1))
                            {
                                content.Headers.ContentType = new MediaTypeHeaderValue("application/x-ndjson");
                                using (var response = http.PostAsync(endpoint + "?filename=" + Uri.EscapeDataString(name), content, Cancel.Token).GetAwaiter().GetResult())
                                    Check(response);
                            }
                            // The marker is recorded only when the bytes read match the length
                            // measured for the marker. Save runs either way.
                            if (count == length) checkpoint.files[name] = marker;
                            Save(checkpointFile, checkpoint);
                            Report("synced", "Synced " + name);
                            }
                            catch (UnauthorizedAccessException) { thirdParties.Disable(); throw; }
                            catch (Exception error)
                            {
                                // The file stays unmarked, the pass counts as failed, and
                                // failureText keeps only the latest failure. Plain Exceptions show
                                // their message, other types a generic retry note, and the loop
                                // moves on to the next file.
                                UploaderLog.Exception("Journal upload failed", error);
                                failed = true;
                                failureText = name + " - " + (error.GetType() ==
                                    typeof(Exception) ? error.Message
                                    : "Read or upload failed; will retry.");
                                Report("pending", "Not synced: " + failureText);
                            }
                        }
                    }
                    catch (UnauthorizedAccessException) { thirdParties.Disable(); throw; }
                    catch (Exception error)
                    {
                        // An error while a stop is pending ends the loop without a report.
                        // Otherwise cancellation, which includes a request timeout, reports a
                        // timeout, HttpRequestException reports the server as unreachable, and a
                        // plain Exception reports its own message.
                        if (Stop.WaitOne(0)) break;
                        UploaderLog.Exception("Connection check failed", error);
                        failed = true; online = false;
                        string message = error is OperationCanceledException ? "Request timed out."
                            : error is HttpRequestException ? "Server could not be reached."
                            : error.GetType() == typeof(Exception) ? error.Message
                            : "Server response could not be read.";
                        Report("retry", (heartbeat ? "Sleeping heartbeat failed. No journal upload was attempted. " : "Connection check failed. ") + message);
                    }
                    if (Stop.WaitOne(0)) break;
                    // After a failure, a second GET decides whether the server is still reachable,
                    // which chooses pending or retry in the status. Only a 401 escapes this check.
                    if (failed)
                        try
                        {
                            using (var status = http.GetAsync(endpoint, Cancel.Token).GetAwaiter().GetResult())
                            { Check(status, false); online = true; }
                        }
                        catch (UnauthorizedAccessException) { thirdParties.Disable(); throw; }
                        catch { online = false; }
                    // A heartbeat pass reports a restored connection and then waits for the game.
                    // A normal pass reports its state and sleeps 10 seconds, or 30 after a
                    // failure, unless Wake ends the wait early.
                    if (heartbeat)
                    {
                        GameActivity.ManualActive = false;
                        if (online)
                        {
                            Report("online", "Server heartbeat restored. No journal upload was attempted.");
                            ReportStatus("sleeping", "Elite Dangerous is closed. Automatic uploads are paused.");
                        }
                        WaitForGame();
                    }
                    else
                    {
                        ReportStatus(CycleState(failed, online),
                            !failed ? "Watching journals. Next check in 10 seconds."
                            : online ? "Connected. Journals pending; retrying in 30 seconds. " + failureText
                            : "Server connection unavailable. Journals retained; retrying in 30 seconds.");
                        GameActivity.ManualActive = false;
                        // A once run ends after one pass, returning 1 if any file or check failed
                        // and 0 otherwise.
                        if (once) return failed ? 1 : 0;
                        Wake.WaitOne(TimeSpan.FromSeconds(failed ? 30 : 10));
                        if (Stop.WaitOne(0)) break;
                    }
                }
                    return 0;
                }
            }
            finally { GameActivity.ManualActive = false; mutex.ReleaseMutex(); }
        }
    }
    /// <summary>
    /// Polls every 5 seconds until a stop, a pending manual request, a running game or 30 seconds
    /// elapsed. CompareExchange with equal values reads manualSync atomically without clearing it,
    /// so the loop's Exchange still takes the request.
    /// </summary>
    static void WaitForGame()
    {
        var limit = DateTime.UtcNow.AddSeconds(30);
        while (!Stop.WaitOne(0) && Interlocked.CompareExchange(
            ref manualSync, 0, 0) == 0 && !GameActivity.Running()
            && DateTime.UtcNow < limit) Wake.WaitOne(TimeSpan.FromSeconds(5));
    }
    /// <summary>
    /// Receives state and message pairs. The default does nothing, so reports only reach the log
    /// until a caller assigns a receiver.
    /// </summary>
    internal static Action<string, string> Status =
        delegate { };
    /// <summary>
    /// Not readonly because ResetRun replaces it after disposing it.
    /// </summary>
    static CancellationTokenSource Cancel =
        new CancellationTokenSource();
    /// <summary>
    /// Each Set releases one wait and then resets. A Set made while nothing waits stays signalled,
    /// so the next wait returns at once.
    /// </summary>
    static readonly AutoResetEvent Wake =
        new AutoResetEvent(false);
    /// <summary>
    /// Stays set once signalled, so every later WaitOne(0) check sees the stop until ResetRun
    /// clears it.
    /// </summary>
    static readonly ManualResetEvent Stop =
        new ManualResetEvent(false);
}
