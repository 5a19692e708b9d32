/*
 * Keeps one DirectSyncWorker per third-party service in step with the account's sharing
 * preferences on the Field Atlas server. A background loop reads the preferences every 30 seconds
 * and passes each service's entry to its worker with the commander name from the journals, using
 * an empty Preference when the entry is missing. It then posts every worker's report back to the
 * same endpoint. A 401 on the read or the post disables all workers and ends the loop; other
 * failures are logged, and the workers keep their last configuration. The shared cancel token
 * stops the loop, the workers and any request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

/// <summary>
/// Runs the five third-party services (eddn, edsm, inara, edastro, canonn) for one uploader
/// identity. The account's sharing preferences are read from the Field Atlas server and the
/// workers' reports are posted back to it.
/// </summary>
internal sealed class ThirdPartySync : IDisposable
{
    /// <summary>
    /// Filled from the server's per-service object by JavaScriptSerializer.ConvertToType;
    /// properties the reply leaves out keep their default values, so enabled is false.
    /// </summary>
    internal class Preference
    {
        public string revision, since, apiKey, commanderName, historyId;
        public bool enabled, station, exploration;
    }

    /// <summary>
    /// Hooks that can be replaced: Diagnostic gets a category and a message, and RememberSecret
    /// gets each non-empty API key read from the server. Both do nothing by default.
    /// </summary>
    internal static Action<string, string> Diagnostic = delegate { };
    internal static Func<bool> AutomaticWorkAllowed = () => GameActivity.Running();
    internal static Action<string> RememberSecret = delegate { };

    /// <summary>
    /// These names are both the worker keys and the property names looked up in the reply's
    /// services object.
    /// </summary>
    static readonly string[] Services = { "eddn", "edsm", "inara", "edastro", "canonn" };
    readonly Dictionary<string, DirectSyncWorker> workers = new Dictionary<string, DirectSyncWorker>();
    /// <summary>
    /// The last preference given to each service, kept so Disable can carry its revision forward.
    /// It is locked because Refresh and Disable can run on different threads.
    /// </summary>
    readonly Dictionary<string, Preference> applied = new Dictionary<string, Preference>();
    readonly JavaScriptSerializer json = new JavaScriptSerializer();
    readonly CancellationTokenSource cancel;
    readonly HttpClient client;
    readonly string endpoint, folder;
    readonly Thread thread;

    internal ThirdPartySync(Uri origin, string key, string folder, string stateRoot, string identity,
        CancellationToken token, bool background)
    {
        this.folder = folder;
        cancel = CancellationTokenSource.CreateLinkedTokenSource(token);
        // Any path in origin is dropped, as in the live feed; the query selects the third-party
        // settings.
        endpoint = origin.GetLeftPart(UriPartial.Authority) + "/api/journal-upload?action=third-party";
        // Redirects are not followed, so the bearer key is never sent to another host.
        client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(30) };
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", key);
        // Each worker keeps its own state file under stateRoot/third-party/identity, for example
        // eddn.json.
        foreach (var service in Services)
            workers[service] = new DirectSyncWorker(service, folder,
                Path.Combine(stateRoot, "third-party", identity, service + ".json"), cancel.Token);
        // Without background, neither the workers nor the settings loop start.
        if (!background) return;
        foreach (var worker in workers.Values) worker.Start();
        thread = new Thread(Loop) { IsBackground = true, Name = "Field Atlas third-party settings" };
        thread.Start();
    }

    /// <summary>
    /// Reads the preferences every 30 seconds. A failed read keeps the last configuration; a 401
    /// turns every service off.
    /// </summary>
    void Loop()
    {
        // Ends on cancellation, including the cancel that Disable issues.
        while (!cancel.IsCancellationRequested)
        {
            try { Refresh(); }
            catch (UnauthorizedAccessException) { Disable(); break; }
            catch (Exception error) { Diagnostic("direct-sync", "Third-party settings unavailable: " + error.Message); }
            // Sleeps 30 seconds between reads and returns at once when cancelled.
            if (cancel.Token.WaitHandle.WaitOne(30000)) break;
        }
    }

    void Refresh()
    {
        Dictionary<string, object> reply;
        using (var response = client.GetAsync(endpoint, cancel.Token).GetAwaiter().GetResult())
        {
            // A 401 is turned into UnauthorizedAccessException so that Loop can tell a revoked key
            // from other failures.
            if (response.StatusCode == HttpStatusCode.Unauthorized) throw new UnauthorizedAccessException();
            if (!response.IsSuccessStatusCode) throw new Exception("HTTP " + (int)response.StatusCode);
            reply = json.Deserialize<Dictionary<string, object>>(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
        }
        // ok must be a boolean true; otherwise the read fails and no worker is reconfigured.
        if (reply == null || !object.Equals(DirectSyncWorker.Val(reply, "ok"), true))
            throw new Exception("Server did not acknowledge the settings read.");
        var services = DirectSyncWorker.Obj(DirectSyncWorker.Val(reply, "services"));
        string commander = JournalFiles.CommanderName(folder);
        foreach (var service in Services)
        {
            object value;
            // A service missing from the reply, or whose entry is not an object, gets a blank
            // Preference with enabled false.
            var preference = services.TryGetValue(service, out value) && value is Dictionary<string, object>
                ? json.ConvertToType<Preference>(value) : new Preference();
            if (!string.IsNullOrEmpty(preference.apiKey)) RememberSecret(preference.apiKey);
            lock (applied) applied[service] = preference;
            workers[service].Configure(commander, preference);
        }
        // Reports are taken only after every worker has been configured. On the post, only a 401
        // is acted on; other status codes are ignored.
        var reports = workers.ToDictionary(pair => pair.Key, pair => (object)pair.Value.Report());
        using (var body = new StringContent(json.Serialize(new Dictionary<string, object> { { "services", reports } }),
            Encoding.UTF8, "application/json"))
        using (var response = client.PostAsync(endpoint, body, cancel.Token).GetAwaiter().GetResult())
            if (response.StatusCode == HttpStatusCode.Unauthorized) throw new UnauthorizedAccessException();
    }

    /// <summary>
    /// The key was revoked: every worker is turned off and pumped once, so its queue is dropped
    /// and nothing more is sent; the settings loop stops.
    /// </summary>
    internal void Disable()
    {
        // Also cancels the workers' shared token, because each worker was given cancel.Token.
        cancel.Cancel();
        string commander = JournalFiles.CommanderName(folder);
        foreach (var pair in workers)
        {
            Preference last;
            lock (applied) applied.TryGetValue(pair.Key, out last);
            // Only the last revision is kept; every other field is at its default, so enabled is
            // false.
            pair.Value.Configure(commander, new Preference { revision = last == null ? null : last.revision });
            try { pair.Value.Pump(); } catch (Exception error) { Diagnostic("direct-sync", pair.Key + " could not stop: " + error.Message); }
        }
    }

    public void Dispose()
    {
        cancel.Cancel();
        // The join is skipped when Dispose runs on the loop thread itself, which would otherwise
        // wait on its own exit.
        if (thread != null && thread != Thread.CurrentThread) thread.Join(2000);
        foreach (var worker in workers.Values) worker.Dispose();
        client.Dispose();
        cancel.Dispose();
    }
}
