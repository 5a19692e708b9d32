using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Web.Script.Serialization;

/// <summary>
/// Alive while Solo's hub runs. Every 10 seconds it asks the engine whether the user asked for an
/// update, reads the automatic update preference, and stages a newer Solo when one is due. A
/// staged update is reported as "update-ready" so the hub quits and the updater installs it.
/// </summary>
internal sealed class UploaderUpdateMonitor : IDisposable
{
    readonly Uri origin;
    readonly string key;
    readonly string[] args;
    readonly Action<string, string> report;
    readonly CancellationTokenSource cancel;
    readonly Thread thread;
    DateTime next = DateTime.UtcNow;

    internal UploaderUpdateMonitor(Uri origin, string key, string[] args, CancellationToken token, bool background,
        Action<string, string> report)
    {
        this.origin = origin; this.key = key; this.args = args; this.report = report;
        cancel = CancellationTokenSource.CreateLinkedTokenSource(token);
        if (!background) return;
        thread = new Thread(Loop) { IsBackground = true, Name = "Field Atlas Solo updates" };
        thread.Start();
    }

    void Loop()
    {
        do
        {
            try { if (Check()) return; }
            catch (Exception error)
            {
                if (cancel.IsCancellationRequested) return;
                UploaderLog.Exception("Solo update check failed", error);
            }
        } while (!cancel.Token.WaitHandle.WaitOne(10000));
    }

    /// <summary>
    /// One check; true when an update was staged.
    /// </summary>
    internal bool Check()
    {
        bool automatic = UploaderAutoUpdatePreference.Request(origin, key).GetAwaiter().GetResult().Enabled;
        bool requested = Requested();
        DateTime now = DateTime.UtcNow;
        if (!UploaderUpdate.ShouldUpdate(automatic, requested, args.Contains("--skip-update"), now, next)) return false;
        // The automatic schedule moves on by six hours whenever a check is due or asked for.
        if (now >= next) next = now.AddHours(6);
        if (!UploaderUpdate.Confirm(origin, cancel.Token) || !UploaderUpdate.Prepare(origin, args, cancel.Token))
            return false;
        report("update-ready", "A Solo update is ready. Solo will close, install it and restart.");
        return true;
    }

    /// <summary>
    /// Reads, and so uses up, a request made through "Update Solo now".
    /// </summary>
    bool Requested()
    {
        using (var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(12) })
        {
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", key);
            using (var response = client.GetAsync(new Uri(origin, "api/journal-upload?action=update-client"), cancel.Token).GetAwaiter().GetResult())
            {
                if (!response.IsSuccessStatusCode) throw new Exception("The update request could not be read (HTTP " + (int)response.StatusCode + ").");
                var body = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
                object ok, requested;
                if (body == null || !body.TryGetValue("ok", out ok) || !object.Equals(ok, true) || !body.TryGetValue("requested", out requested) || !(requested is bool))
                    throw new Exception("The update request could not be read.");
                return (bool)requested;
            }
        }
    }

    public void Dispose()
    {
        cancel.Cancel();
        if (thread != null) thread.Join(2000);
        cancel.Dispose();
    }
}
