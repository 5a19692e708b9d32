/*
 * Forwards chosen journal events from the newest game session to the server's live endpoint, one
 * pass at a time, either from its own background thread or from direct calls to Pump. Each pass
 * reads from an in-memory cursor, a file name and a byte offset, to the end of the session's
 * files. It keeps only newline-terminated lines whose event is in the allowed set and posts them
 * as newline-delimited JSON. The cursor moves only after the server answers with ok true. The gate
 * lock keeps a manual Pump and the loop from reading or moving the cursor at the same time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

/// <summary>
/// Sends the commander's live exploration events from the current game session to a Field Atlas
/// server. The cursor lives in memory: the first pass starts at the session's start, later passes
/// where the last sent pass ended, and a new session from its start.
/// </summary>
internal sealed class ExplorerFeed : IDisposable
{
    /// <summary>
    /// Event names that are forwarded; any other event, such as Fileheader or Music, is read past
    /// and dropped. The set uses the default string comparer, so names must match case for case.
    /// </summary>
    static readonly HashSet<string> Events = new HashSet<string> { "Commander", "LoadGame", "Location",
        "FSDJump", "CarrierJump", "FSSDiscoveryScan", "FSSAllBodiesFound", "Scan", "SAAScanComplete",
        "SAASignalsFound", "FSSBodySignals", "ScanOrganic", "CodexEntry" };
    readonly JavaScriptSerializer json = new JavaScriptSerializer();
    readonly object gate = new object();
    readonly Uri endpoint;
    readonly string folder;
    readonly Action<string> retry;
    readonly CancellationTokenSource cancel;
    readonly HttpClient client;
    readonly Thread thread;
    /// <summary>
    /// Cursor: the session file the last successful pass ended in, and the offset just past its
    /// last complete line there. While the name matches no file of the current session, the next
    /// pass starts at offset 0 of the session's first file.
    /// </summary>
    string file = "";
    long offset;

    internal ExplorerFeed(Uri origin, string key, string folder, CancellationToken token, bool background,
        Action<string> retry)
    {
        this.folder = folder;
        this.retry = retry;
        // Only the scheme, host and port of origin are kept, so a configured address with a path
        // such as /app still posts to /api/companion/live at that host's root.
        endpoint = new Uri(new Uri(origin.GetLeftPart(UriPartial.Authority)), "/api/companion/live");
        // Linked to the caller's token, so either the caller or Dispose can end the loop and abort
        // a post in progress.
        cancel = CancellationTokenSource.CreateLinkedTokenSource(token);
        // Redirects are not followed, so the bearer key is never sent to another host.
        client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(30) };
        client.DefaultRequestHeaders.Add("X-Field-Atlas-Version", "S-1.0.0");
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", key);
        // Without background no thread starts and thread stays null; the owner calls Pump itself,
        // and Dispose allows for the null.
        if (!background) return;
        thread = new Thread(Loop) { IsBackground = true, Name = "Field Atlas live feed" };
        thread.Start();
    }

    void Loop()
    {
        // WaitOne returns true once cancel fires, which ends the loop; otherwise it times out
        // every ten seconds. A pass runs only while GameActivity reports "active", so the cursor
        // does not move at other times.
        while (!cancel.Token.WaitHandle.WaitOne(10000))
            if (GameActivity.State == "active") Pump();
    }

    /// <summary>
    /// One pass. Only complete lines are taken; on any failure the cursor stays, so the same lines
    /// go again on the next pass.
    /// </summary>
    internal void Pump()
    {
        // Serialises passes, because the cursor fields are read at the start of a pass and written
        // at its end.
        lock (gate)
        {
            try
            {
                // An empty session list means there is nothing to read, and the cursor is left as
                // it is.
                var session = JournalFiles.LatestSession(folder);
                if (session.Length == 0) return;
                // A cursor file missing from the session (on the first pass, or once the game has
                // begun a new session) resets to the session's first file at offset 0, so a new
                // session is sent from its start.
                int index = Array.IndexOf(session, file);
                // Working copies of the cursor. The fields are set only after the post succeeds,
                // which is how a failed pass leaves the cursor in place.
                string nextFile = file; long nextOffset = offset;
                if (index < 0) { index = 0; nextFile = session[0]; nextOffset = 0; }
                var lines = new StringBuilder();
                for (; index < session.Length; index++)
                {
                    // Only the cursor's own file resumes partway through; every later file of the
                    // session is read from byte 0.
                    long start = session[index] == nextFile ? nextOffset : 0;
                    byte[] bytes;
                    // The share flags let the read go ahead while the game still holds the journal
                    // open for writing.
                    using (var stream = new FileStream(session[index], FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    {
                        // Clamped so that a file now shorter than the saved offset yields an empty
                        // read rather than a position past its end.
                        stream.Position = Math.Min(start, stream.Length);
                        bytes = new byte[stream.Length - stream.Position];
                        // The loop reads until the buffer is full or the stream ends, and the
                        // resize drops any part that could not be read.
                        int count = 0, read;
                        while (count < bytes.Length && (read = stream.Read(bytes, count, bytes.Length - count)) > 0) count += read;
                        Array.Resize(ref bytes, count);
                    }
                    // Index of the last newline. Bytes after it belong to a line the game is still
                    // writing and wait for a later pass. With no newline, end is -1, so nothing is
                    // decoded and the offset stays at start.
                    int end = Array.LastIndexOf(bytes, (byte)10);
                    // Example: start 120, 50 bytes read, last newline at index 39, so the next
                    // offset is 120 + 39 + 1 = 160. Because this is set for each file, the cursor
                    // finishes in the last file of the session.
                    nextFile = session[index]; nextOffset = start + end + 1;
                    foreach (var line in Encoding.UTF8.GetString(bytes, 0, end + 1).Split('\n'))
                    {
                        // Drops a CR from CRLF endings and a byte order mark at the start of a
                        // file, so the line parses as JSON.
                        var text = line.TrimEnd('\r').TrimStart('\uFEFF');
                        // Blank lines are skipped, including the empty piece Split leaves after
                        // the final newline.
                        if (text.Trim().Length == 0) continue;
                        // A line that makes parsing throw ArgumentException or
                        // InvalidOperationException is dropped. The cursor still moves past it, so
                        // a damaged finished line is not retried. Lines that match are sent as
                        // their original text.
                        try
                        {
                            var row = OverlayJson.Obj(json.DeserializeObject(text));
                            if (Events.Contains(OverlayJson.Str(row, "event"))) lines.Append(text).Append('\n');
                        }
                        catch (ArgumentException) { }
                        catch (InvalidOperationException) { }
                    }
                }
                // When nothing matched, no request is made, but the cursor still advances past the
                // lines that were read.
                if (lines.Length > 0)
                    using (var content = new StringContent(lines.ToString(), new UTF8Encoding(false)))
                    {
                        // Newline-delimited JSON, encoded as UTF-8 without a byte order mark so
                        // the body starts with the first event.
                        content.Headers.ContentType = new MediaTypeHeaderValue("application/x-ndjson");
                        // A blocking post. A redirect is not followed, and because it is not a
                        // success code it fails the pass.
                        using (var response = client.PostAsync(endpoint, content, cancel.Token).GetAwaiter().GetResult())
                        {
                            if (!response.IsSuccessStatusCode)
                                throw new Exception("Server returned HTTP " + (int)response.StatusCode + ".");
                            var reply = json.DeserializeObject(response.Content.ReadAsStringAsync().GetAwaiter().GetResult()) as Dictionary<string, object>;
                            // Only a boolean true counts; ok sent as the string "true" fails the
                            // pass and keeps the cursor.
                            if (reply == null || !object.Equals(OverlayJson.Get(reply, "ok"), true))
                                throw new Exception("Server did not acknowledge the live events.");
                        }
                    }
                // Commit point: it is reached only when every read and the post succeeded.
                file = nextFile; offset = nextOffset;
            }
            catch (Exception error)
            {
                // A failure during shutdown is dropped without logging or a retry notice.
                if (cancel.IsCancellationRequested) return;
                UploaderLog.Exception("Live feed failed", error);
                // With cancel not requested, an OperationCanceledException is reported as
                // HttpClient's 30-second timeout. The plain Exceptions thrown above pass their own
                // text, and any other error, such as a file read failure, gets a general message.
                retry(error is OperationCanceledException ? "Request timed out."
                    : error is HttpRequestException ? "Server could not be reached."
                    : error.GetType() == typeof(Exception) ? error.Message
                    : "Live events could not be read or sent.");
            }
        }
    }

    public void Dispose()
    {
        // Cancelling first wakes the loop from WaitOne and aborts any post in progress.
        cancel.Cancel();
        // Waits at most two seconds; a pass still running after that leaves stopped false.
        var stopped = thread == null || thread.Join(2000);
        client.Dispose();
        // The token source is kept while the thread still runs, as its loop reads it.
        if (stopped) cancel.Dispose();
    }
}
