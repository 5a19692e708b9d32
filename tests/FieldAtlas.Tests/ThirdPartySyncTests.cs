/*
 * Tests the sharing of journal events with outside services. A sync object fetches per-service
 * preferences from a local test server and reports back, and per-service workers read journal
 * files from a temp folder, queue mapped events and post them. Workers get a fake transport that
 * records each URL and body in sent and answers from the replies queue, falling back to status 500
 * once it runs dry, plus a clock the tests move by hand. Each test scripts replies, calls Pump,
 * then reads the worker's report. ThirdPartySync's static hooks are set in the constructor and
 * reset in Dispose because every test instance shares them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

// U10: third-party sharing (ThirdPartySync running DirectSyncWorker, EddnEvents, InaraEvents).
// JSON is written with single quotes; Q turns them into double quotes.
public class ThirdPartySyncTests : IDisposable
{
    readonly TempDir temp = new TempDir();
    /// <summary>
    /// Messages from the ThirdPartySync.Diagnostic hook; every access locks it because worker and
    /// sync threads add to it while the test thread polls it through Has.
    /// </summary>
    readonly List<string> diagnostics = new List<string>();
    readonly List<string[]> sent = new List<string[]>();
    /// <summary>
    /// Scripted transport answers, used first in, first out, one per request; once it is empty the
    /// fake transport answers 500, which several tests rely on to make a request fail.
    /// </summary>
    readonly Queue<DirectSyncWorker.WireResult> replies = new Queue<DirectSyncWorker.WireResult>();
    /// <summary>
    /// Fixed reference time: journal timestamps, the preference's since value and the expected
    /// retry times are all computed from it.
    /// </summary>
    readonly DateTime now = DateTime.UtcNow;
    /// <summary>
    /// What every worker's Clock returns; tests advance it past retry windows instead of sleeping,
    /// e.g. 30 s after a failed EDSM batch the next retry is due at clock plus 30 s.
    /// </summary>
    DateTime clock;
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

    public ThirdPartySyncTests()
    {
        clock = now;
        // Keeps every diagnostic message, ignoring its kind, so Has can search them.
        ThirdPartySync.Diagnostic = (kind, message) => { lock (diagnostics) diagnostics.Add(message); };
        // Automatic work starts disallowed; only the disposal case in the first test turns it on.
        ThirdPartySync.AutomaticWorkAllowed = () => false;
        // Session writes into this folder and each worker reads from it, so it must exist first.
        Directory.CreateDirectory(temp["journals"]);
    }

    /// <summary>
    /// Resets the static hooks so a later test does not write into this instance's lists, and
    /// points AutomaticWorkAllowed at GameActivity.Running.
    /// </summary>
    public void Dispose()
    {
        ThirdPartySync.Diagnostic = delegate { };
        ThirdPartySync.AutomaticWorkAllowed = () => GameActivity.Running();
        ThirdPartySync.RememberSecret = delegate { };
        temp.Dispose();
    }

    static string Q(string json) { return json.Replace('\'', '"'); }

    /// <summary>
    /// Builds one newline-terminated journal line stamped now plus the given seconds; Line(-570,
    /// "Music") gives {"timestamp":"&lt;now-570 s&gt;","event":"Music"}. A non-empty extra must
    /// start with a comma.
    /// </summary>
    string Line(int seconds, string evt, string extra = "")
    {
        return Q("{'timestamp':'" + now.AddSeconds(seconds).ToString("yyyy-MM-ddTHH:mm:ssZ") + "','event':'" + evt + "'" + extra + "}\n");
    }

    /// <summary>
    /// FSDJump line whose third StarPos coordinate and SystemAddress both equal address: Jump(-560,
    /// "Alpha", 7) has StarPos [1,2,7] and SystemAddress 7.
    /// </summary>
    string Jump(int seconds, string system, int address, string extra = "")
    {
        return Line(seconds, "FSDJump", ",'StarSystem':'" + system + "','StarPos':[1,2," + address + "],'SystemAddress':" + address + extra);
    }

    /// <summary>
    /// Writes a journal file that opens with Fileheader, LoadGame and a Location in Sol at 600, 590
    /// and 580 s before now, then the given lines, and returns its path. The LoadGame supplies the
    /// commander One, FID F1 and ship that later assertions expect.
    /// </summary>
    string Session(string file, params string[] lines)
    {
        return temp.Write("journals/" + file, Line(-600, "Fileheader", ",'gameversion':'4.1.0.100','build':'r300'")
            + Line(-590, "LoadGame", ",'Commander':'One','FID':'F1','GameMode':'Solo','Credits':1000,'Loan':0,'Ship':'anaconda','ShipID':3,'Odyssey':true")
            + Line(-580, "Location", ",'StarSystem':'Sol','StarPos':[0,0,0],'SystemAddress':10477373803,'Docked':false") + string.Concat(lines));
    }

    /// <summary>
    /// Queues the transport's next answer; retryAfter is the server's retry delay in seconds, as
    /// the EDDN 429 case uses.
    /// </summary>
    void Reply(int status, string body, int retryAfter = 0)
    {
        replies.Enqueue(new DirectSyncWorker.WireResult { status = status, body = Q(body), retryAfter = retryAfter });
    }

    /// <summary>
    /// Builds a worker for one service, with its state file at state/&lt;service&gt;.json and the
    /// fake transport. Unless configure is false, it is enabled for commander One with since an
    /// hour back, so every Session line (at most 600 s old) falls inside the window.
    /// </summary>
    DirectSyncWorker Worker(string service, string apiKey = "k", bool configure = true)
    {
        var worker = new DirectSyncWorker(service, temp["journals"], temp["state/" + service + ".json"], CancellationToken.None, (url, body) =>
        {
            sent.Add(new[] { url, body });
            return replies.Count > 0 ? replies.Dequeue() : new DirectSyncWorker.WireResult { status = 500 };
        }) { Clock = () => clock };
        if (configure) worker.Configure("One", new ThirdPartySync.Preference { revision = "1", enabled = true, since = now.AddHours(-1).ToString("o"),
            apiKey = apiKey, commanderName = "One", station = true, exploration = true });
        return worker;
    }

    /// <summary>The named values of the worker's report, in order.</summary>
    static object[] State(DirectSyncWorker worker, params string[] names) { return names.Select(n => worker.Report()[n]).ToArray(); }

    /// <summary>
    /// Turns a JSON array value into its rows as dictionaries, using the worker's own Items and Obj
    /// helpers.
    /// </summary>
    static List<Dictionary<string, object>> Rows(object value) { return DirectSyncWorker.Items(value).Select(DirectSyncWorker.Obj).ToList(); }

    static Dictionary<string, object> Body(string json) { return Json.Deserialize<Dictionary<string, object>>(json); }

    /// <summary>The "event" of each row of the sent EDSM body's message array.</summary>
    static IEnumerable<string> Events(string body) { return Rows(Body(body)["message"]).Select(m => DirectSyncWorker.Str(m, "event")); }

    /// <summary>
    /// True once any diagnostic starts with text; a prefix match, so a test can name a state
    /// without the rest of the message.
    /// </summary>
    bool Has(string text) { lock (diagnostics) return diagnostics.Any(d => d.StartsWith(text)); }

    /// <summary>
    /// Polls condition every 50 ms and fails the test if it is still false after 20 s of wall time.
    /// </summary>
    static void Until(Func<bool> condition)
    {
        for (var limit = DateTime.UtcNow.AddSeconds(20); !condition(); Thread.Sleep(50))
            Assert.True(DateTime.UtcNow < limit, "condition not met within 20 s");
    }

    [Fact]
    public void SyncReadsTheAccountsPreferencesConfiguresWorkersReportsBackAndStopsOnRevokedKey()
    {
        Session("Journal.2026-01-01T100000.01.log");
        var secrets = new List<string>();
        // Collects each secret the sync asks to keep; only the EDSM API key is expected.
        ThirdPartySync.RememberSecret = secrets.Add;
        var since = now.AddHours(-1).ToString("o");
        // Served on GET: EDDN and EDSM enabled since an hour ago, Inara disabled, and no entry for
        // EDastro or Canonn.
        var prefs = Q("{'ok':true,'services':{'eddn':{'revision':'3','enabled':true,'since':'" + since + "','exploration':true},"
            + "'edsm':{'revision':'3','enabled':true,'since':'" + since + "','apiKey':'edsm-secret','commanderName':'One'},'inara':{'enabled':false}}}");
        using (var server = new TestServer(r => TestServer.Reply(200, r.Method == "GET" ? prefs : "{\"ok\":true}")))
        using (new ThirdPartySync(new Uri(server.Url), "fa-key", temp["journals"], temp["state"], "id1", CancellationToken.None, true))
        {
            // Waits for the status report POST and for diagnostics showing EDSM off and EDDN
            // watching, both paused.
            Until(() => server.Requests.Any(r => r.Method == "POST") && Has("edsm state=off paused=True") && Has("eddn state=watching paused=True"));
            var get = server.Requests[0];
            // The first request fetches the preferences with the account key as a bearer token.
            Assert.Equal(new[] { "/api/journal-upload?action=third-party", "Bearer fa-key" }, new[] { get.Path + get.Query, get.Headers["Authorization"] });
            var report = Json.Deserialize<Dictionary<string, Dictionary<string, Dictionary<string, object>>>>(server.Requests.First(r => r.Method == "POST").Body)["services"];
            // The report lists all five services, including the two that had no preference.
            Assert.Equal(new[] { "canonn", "edastro", "eddn", "edsm", "inara" }, report.Keys.OrderBy(k => k));
            Assert.Equal(new[] { "eddn-v1", "community-v4" }, new[] { report["eddn"]["capability"], report["inara"]["capability"] });
            // The EDSM key reaches RememberSecret exactly once.
            Assert.Equal(new[] { "edsm-secret" }, secrets);
        }
        // Cleared so the checks below see only the second sync's messages.
        diagnostics.Clear();
        // Every request here gets 401; state2 is a fresh folder so the first run's state files
        // don't count toward the five awaited below.
        using (var server = new TestServer(r => TestServer.Reply(401, "{}")))
        using (new ThirdPartySync(new Uri(server.Url), "fa-key", temp["journals"], temp["state2"], "id1", CancellationToken.None, true))
        {
            // Disable turns every worker off and pumps it once, which writes its state.
            Until(() => Directory.Exists(temp["state2/third-party/id1"]) && Directory.GetFiles(temp["state2/third-party/id1"], "*.json").Length == 5);
            // Gives the last diagnostics time to land before they are read.
            Thread.Sleep(200);
            // The latest message of each service must show it off and not paused.
            lock (diagnostics)
                foreach (var service in new[] { "eddn", "edsm", "inara", "edastro", "canonn" })
                    Assert.StartsWith(service + " state=off paused=False", diagnostics.Last(d => d.StartsWith(service + " ")));
            // After the 401 the sync sends no report.
            Assert.DoesNotContain(server.Requests, r => r.Method == "POST");
        }
        // A worker disposed while its pass runs past the two seconds it is given ends that pass and
        // stops, with no exception left unhandled on its thread (the test host only records those).
        var unhandled = new List<object>();
        // Records anything the runtime reports as unhandled while the slow worker is disposed.
        UnhandledExceptionEventHandler record = (s, e) => { lock (unhandled) unhandled.Add(e.ExceptionObject); };
        AppDomain.CurrentDomain.UnhandledException += record;
        // Allows automatic work so the started worker runs its pass without a Pump call.
        ThirdPartySync.AutomaticWorkAllowed = () => true;
        var entered = new ManualResetEventSlim();
        // Its transport signals entry, then blocks 3 s, longer than the two seconds a pass gets,
        // before answering 500.
        var slow = new DirectSyncWorker("edastro", temp["journals"], temp["state3/edastro.json"], CancellationToken.None,
            (url, body) => { entered.Set(); Thread.Sleep(3000); return new DirectSyncWorker.WireResult { status = 500 }; });
        slow.Configure("One", new ThirdPartySync.Preference { revision = "1", enabled = true, since = now.AddHours(-1).ToString("o") });
        slow.Start();
        // Disposing only after the transport is entered makes the dispose land mid-pass.
        entered.Wait();
        slow.Dispose();
        // The 500 from the first request ends the pass in the filter state, as in the settings
        // test.
        Until(() => Has("edastro state=filter"));
        // Leaves time for a late exception on the worker thread to be reported before the handler
        // is removed.
        Thread.Sleep(500);
        AppDomain.CurrentDomain.UnhandledException -= record;
        lock (unhandled) Assert.Empty(unhandled);
    }

    [Fact]
    public void EdsmSendsOneFilesBatchDropsHandledEventsKeepsFailedOnesAndBacksOff()
    {
        // Two journal files: the first adds a Music event and a jump to Alpha, the second holds
        // only the standard opening.
        Session("Journal.2026-01-01T100000.01.log", Line(-570, "Music"), Jump(-560, "Alpha", 7));
        Session("Journal.2026-01-01T110000.01.log");
        using (var worker = Worker("edsm"))
        {
            // First answer is EDSM's discard list, so Music and Fileheader never enter a batch.
            Reply(200, "['Music','Fileheader']");
            // Per-event codes for the first file's batch of LoadGame, Location and FSDJump: 100,
            // 304 and 302.
            Reply(200, "{'msgnum':100,'events':[{'msgnum':100},{'msgnum':304},{'msgnum':302}]}");
            worker.Pump();
            // The discard list is fetched first, with a null body.
            Assert.Equal(new[] { "https://www.edsm.net/api-journal-v1/discard", null }, sent[0]);
            Assert.Equal("https://www.edsm.net/api-journal-v1", sent[1][0]);
            var body = Body(sent[1][1]);
            Assert.Equal(new object[] { "k", "One", "4.1.0.100" }, new[] { body["apiKey"], body["commanderName"], body["fromGameVersion"] });
            // A batch holds one file's events only; the second file's events wait.
            Assert.Equal(new[] { "LoadGame", "Location", "FSDJump" }, Events(sent[1][1]));
            // Each message carries the system in effect at that event; the Location row's
            // _systemName is Sol.
            Assert.Equal("Sol", Rows(body["message"])[1]["_systemName"]);
            // All three events leave the queue, counted as one sent and one rejected, so the two
            // pending are the second file's LoadGame and Location.
            Assert.Equal(new object[] { 1L, 1L, 2 }, State(worker, "sent", "rejected", "pending"));

            clock = now.AddSeconds(11);
            // LoadGame gets 100 and Location 500, so only Location stays and the next try is 30 s
            // away.
            Reply(200, "{'msgnum':100,'events':[{'msgnum':100},{'msgnum':500}]}");
            worker.Pump();
            Assert.Equal(new[] { "LoadGame", "Location" }, Events(sent[2][1]));
            Assert.Equal(new object[] { "retry", clock.AddSeconds(30).ToString("o") }, State(worker, "code", "nextRetry"));
            // Before the retry time, a pump sends nothing.
            worker.Pump();
            Assert.Equal(3, sent.Count);

            // 31 s later the retry is due; a reply of 203 with no per-event codes keeps Location
            // and doubles the wait to 60 s with code credentials.
            clock = clock.AddSeconds(31);
            Reply(200, "{'msgnum':203}");
            worker.Pump();
            Assert.Equal(new[] { "Location" }, Events(sent[3][1]));
            Assert.Equal(new object[] { "credentials", clock.AddSeconds(60).ToString("o") }, State(worker, "code", "nextRetry"));
            // Past that wait, an HTTP 403 sets code access and doubles the wait again, 30 to 60 to
            // 120 s; Location is still the one pending event.
            clock = clock.AddSeconds(61);
            Reply(403, "");
            worker.Pump();
            Assert.Equal(new object[] { "access", clock.AddSeconds(120).ToString("o"), 1 }, State(worker, "code", "nextRetry", "pending"));
        }
    }

    [Fact]
    public void InaraKeepsOnlyFailedOperationsMapsHeaderErrorsToCredentialsAndExpiresOldEntries()
    {
        Session("Journal.2026-01-01T100000.01.log", Jump(-570, "Alpha", 7));
        using (var worker = Worker("inara"))
        {
            // Statuses for the four operations built from the session: 200, 204, 202 and 500.
            Reply(200, "{'header':{'eventStatus':200},'events':[{'eventStatus':200},{'eventStatus':204},{'eventStatus':202},{'eventStatus':500}]}");
            worker.Pump();
            // All four operations go in one request.
            Assert.Equal("https://inara.cz/inapi/v1/", sent.Single()[0]);
            var header = DirectSyncWorker.Obj(Body(sent[0][1])["header"]);
            // The header takes the API key and the commander's name and FID from LoadGame.
            Assert.Equal(new object[] { "k", "F1", "One" }, new[] { header["APIkey"], header["commanderFrontierID"], header["commanderName"] });
            Assert.Equal(new[] { "setCommanderCredits", "setCommanderShip", "setCommanderTravelLocation", "addCommanderTravelFSDJump" },
                Rows(Body(sent[0][1])["events"]).Select(e => e["eventName"]));
            // Two count as sent and one as rejected; the 500 keeps its operation, the FSDJump one
            // as the next body shows, for a retry.
            Assert.Equal(new object[] { 2L, 1L, 1, "retry" }, State(worker, "sent", "rejected", "pending", "code"));

            clock = now.AddSeconds(31);
            // A header status of 400 is reported as credentials and keeps the operation.
            Reply(200, "{'header':{'eventStatus':400},'events':[]}");
            worker.Pump();
            Assert.Contains(Q("'events':[{'eventName':'addCommanderTravelFSDJump'"), sent[1][1]);
            Assert.Equal("credentials", State(worker, "code")[0]);
            clock = clock.AddSeconds(61);
            // Header 200 with no per-event statuses confirms nothing, so the operation stays
            // pending.
            Reply(200, "{'header':{'eventStatus':200},'events':[]}");
            worker.Pump();
            Assert.Equal(new object[] { 1, "retry" }, State(worker, "pending", "code"));

            // Thirty-one days on, the pending operation is dropped unsent as expired and counted
            // as rejected, making two.
            clock = now.AddDays(31);
            worker.Pump();
            Assert.Equal(3, sent.Count);
            Assert.Equal(new object[] { 0, 2L, "expired" }, State(worker, "pending", "rejected", "code"));
        }
    }

    [Fact]
    public void EddnSendsEachNewMessageOnceDropsRejectedOnesAndHonoursRetryAfter()
    {
        // JumpDist is present to show it is stripped before upload.
        var jump = Jump(-570, "Alpha", 7, ",'JumpDist':5.5");
        var file = Session("Journal.2026-01-01T100000.01.log", jump);
        // EDDN runs with no API key.
        using (var worker = Worker("eddn", null))
        {
            // The session's two messages get 400 and then 200; the rejected one is not sent again.
            Reply(400, "bad");
            Reply(200, "OK");
            worker.Pump();
            Assert.Equal(new[] { "https://eddn.edcd.io:4430/upload/", "https://eddn.edcd.io:4430/upload/" }, sent.Select(s => s[0]));
            var message = DirectSyncWorker.Obj(Body(sent[1][1])["message"]);
            Assert.Equal(new object[] { "Alpha", false }, new object[] { message["StarSystem"], message.ContainsKey("JumpDist") });
            Assert.Equal(new object[] { 1L, 1L, 0, "watching" }, State(worker, "sent", "rejected", "pending", "code"));

            // Appends the same jump again plus a new one to Beta; only Beta is sent, so a message
            // already sent once is not repeated.
            File.AppendAllText(file, jump + Jump(-500, "Beta", 8));
            clock = now.AddSeconds(11);
            // A 429 with a retry delay of 120 keeps Beta pending and sets the next try 120 s on.
            Reply(429, "", 120);
            worker.Pump();
            Assert.Equal(3, sent.Count);
            Assert.Contains("\"Beta\"", sent[2][1]);
            Assert.Equal(new object[] { 1, "retry", clock.AddSeconds(120).ToString("o") }, State(worker, "pending", "code", "nextRetry"));
        }
    }

    [Fact]
    public void EdastroAndCanonnSendOnlyWhatTheirListsAccept()
    {
        // A jump plus two codex entries: one biological with a body name, one for stellar bodies.
        Session("Journal.2026-01-01T100000.01.log", Jump(-570, "Alpha", 7),
            Line(-560, "CodexEntry", ",'Name':'$Codex_Ent_Green;','Category':'$Codex_Category_Biology;','SystemAddress':7,'BodyName':'Alpha 1'"),
            Line(-550, "CodexEntry", ",'Name':'$Codex_Ent_Other;','Category':'$Codex_Category_StellarBodies;','SystemAddress':7"));
        using (var edastro = Worker("edastro"))
        {
            // EDastro's accepting list names only FSDJump.
            Reply(200, "['FSDJump']");
            Reply(200, "{}");
            edastro.Pump();
            Assert.Equal(new[] { "https://edastro.com/api/accepting", "https://edastro.com/api/journal" }, sent.Select(s => s[0]));
            // The posted array holds a row with the app name and beta flag, then the FSDJump
            // event.
            var rows = Rows(Json.DeserializeObject(sent[1][1]));
            Assert.Equal(new object[] { 2, "Field Atlas", false, "FSDJump", 1L }, new[] { rows.Count, rows[0]["appName"], rows[0]["isBeta"], rows[1]["event"], State(edastro, "sent")[0] });
        }
        // Cleared so sent indexes restart for Canonn.
        sent.Clear();
        using (var canonn = Worker("canonn"))
        {
            // Canonn's list holds definitions as JSON strings; after Q this one reads
            // {"event":"CodexEntry"}.
            Reply(200, "[{'definition':'{\\'event\\':\\'CodexEntry\\'}'}]");
            // A reply with an error entry puts the worker in retry.
            Reply(200, "[{'error':'x'},{'client':'ok'}]");
            canonn.Pump();
            Assert.Equal("https://us-central1-canonn-api-236217.cloudfunctions.net/postEvent", sent[1][0]);
            // Only one row is posted, the biology entry, with its BodyName carried as bodyName.
            Assert.Equal("Alpha 1", DirectSyncWorker.Obj(Rows(Json.DeserializeObject(sent[1][1])).Single()["payload"])["bodyName"]);
            Assert.Equal("retry", State(canonn, "code")[0]);
            // 31 s later the retry goes through and the queue empties.
            clock = now.AddSeconds(31);
            Reply(200, "[{'client':'ok'}]");
            canonn.Pump();
            Assert.Equal(new object[] { 1L, 0 }, State(canonn, "sent", "pending"));
        }
    }

    [Fact]
    public void WorkersWaitForUsableSettingsAndDropTheirQueueWhenTurnedOff()
    {
        Session("Journal.2026-01-01T100000.01.log");
        // Left unconfigured, the worker only waits.
        using (var worker = Worker("edsm", configure: false))
        {
            worker.Pump();
            Assert.Equal("waiting", State(worker, "code")[0]);
            // A since of "soon" is not a usable time, so the first pass still waits; the loop then
            // sets a valid since but an empty key, which reports credentials.
            var preference = new ThirdPartySync.Preference { revision = "1", enabled = true, since = "soon", apiKey = "k" };
            var expected = new[] { "waiting", "credentials" };
            foreach (var code in expected)
            {
                worker.Configure("One", preference);
                worker.Pump();
                Assert.Equal(code, State(worker, "code")[0]);
                preference.since = now.AddHours(-1).ToString("o"); preference.apiKey = "";
            }
            preference.apiKey = "k";
            worker.Configure("One", preference);
            // Pump(false) leaves the worker paused and sends nothing.
            worker.Pump(false);
            Assert.Equal(new object[] { true }, State(worker, "paused"));
            Assert.Empty(sent);
            // A full pass fetches the discard list; with no reply queued, that gets 500, giving
            // code filter and an empty queue.
            worker.Pump();
            Assert.Equal(new object[] { "filter", 0 }, State(worker, "code", "pending"));
            Assert.Single(sent);

            // With the list fetched 31 s later, the session's events are queued and two stay
            // pending.
            Reply(200, "['Music']");
            clock = clock.AddSeconds(31);
            worker.Pump();
            Assert.Equal(2, State(worker, "pending")[0]);
            // A blank commander name, as at the game's main menu, keeps the queue.
            worker.Configure("", preference);
            worker.Pump();
            Assert.Equal(new object[] { "credentials", 2 }, State(worker, "code", "pending"));
            // Disabling the service drops the queue.
            worker.Configure("One", new ThirdPartySync.Preference { revision = "1", enabled = false });
            worker.Pump();
            Assert.Equal(new object[] { "off", 0 }, State(worker, "code", "pending"));
        }
    }

    [Fact]
    public void EddnMapCleansValidatesAndFillsTheSystemFromContext()
    {
        // Context supplies the commander, game version and current system that Map falls back on.
        var context = new DirectSyncWorker.Context { commander = "One", gameVersion = "4.1", system = "Sol", systemAddress = 10L, coordinates = new object[] { 0, 0, 0 } };
        Func<string, Dictionary<string, object>> e = text => Body(Q("{'timestamp':'2026-01-01T10:00:00Z'," + text + "}"));
        var jump = e("'event':'FSDJump','StarSystem':'Alpha','StarPos':[1,2,3],'SystemAddress':7,'JumpDist':5,'Body_Localised':'x','Factions':[{'Name':'F','MyReputation':5,'HappiestSystem':true}]");
        var mapped = EddnEvents.Map(jump, context, false, true, true);
        // The schema is the journal test schema, and the uploader is the context's commander.
        Assert.Equal(new object[] { "https://eddn.edcd.io/schemas/journal/1/test", "One" }, new[] { mapped["$schemaRef"], DirectSyncWorker.Obj(mapped["header"])["uploaderID"] });
        var message = DirectSyncWorker.Obj(mapped["message"]);
        // Only these keys survive: JumpDist and Body_Localised are removed, and horizons and
        // odyssey are added.
        Assert.Equal(new[] { "Factions", "StarPos", "StarSystem", "SystemAddress", "event", "horizons", "odyssey", "timestamp" }, message.Keys.OrderBy(k => k, StringComparer.Ordinal));
        // Faction rows keep only Name.
        Assert.Equal(new[] { "Name" }, Rows(message["Factions"])[0].Keys);
        // The same jump with the other flag values maps to null.
        Assert.Null(EddnEvents.Map(jump, context, true, false));

        // A Scan without system fields takes Sol and address 10 from the context.
        var scan = e("'event':'Scan','BodyName':'Sol 3','BodyID':3");
        message = DirectSyncWorker.Obj(EddnEvents.Map(scan, context, false, true)["message"]);
        Assert.Equal(new object[] { "Sol", 10L }, new[] { message["StarSystem"], message["SystemAddress"] });
        // A SystemAddress that differs from the context's makes the scan unmappable.
        scan["SystemAddress"] = 11L;
        Assert.Null(EddnEvents.Map(scan, context, false, true));
        // A StarPos with two coordinates fails validation.
        Assert.Null(EddnEvents.Map(e("'event':'FSDJump','StarSystem':'A','StarPos':[1,2],'SystemAddress':7"), context, false, true));
        // Music has no mapping.
        Assert.Null(EddnEvents.Map(e("'event':'Music'"), context, true, true));

        Func<string, string> item = extra => "{'BuyPrice':1,'SellPrice':2,'MeanPrice':3,'Stock':4,'StockBracket':1,'Demand':0,'DemandBracket':0," + extra + "}";
        // Four items: gold with a category, drones with none, slaves marked Illegal, and one in
        // the nonmarketable category.
        var market = e("'event':'Market','StarSystem':'Sol','StationName':'Abraham','MarketID':5,'Items':[" + item("'Name':'$gold_name;','Category':'$MARKET_category_metals;'")
            + "," + item("'Name':'$drones_name;'") + "," + item("'Name':'$slaves_name;','legality':'Illegal'") + "," + item("'Name':'$x_name;','Category':'$MARKET_category_nonmarketable;'") + "]");
        Assert.Null(EddnEvents.Map(market, context, false, true));
        mapped = EddnEvents.Map(market, context, true, false);
        Assert.Equal("https://eddn.edcd.io/schemas/commodity/3", mapped["$schemaRef"]);
        // Only gold survives, its name taken from $gold_name;.
        Assert.Equal("gold", Assert.Single(Rows(DirectSyncWorker.Obj(mapped["message"])["commodities"]))["name"]);
        var outfitting = e("'event':'Outfitting','StarSystem':'Sol','StationName':'Abraham','MarketID':5,'Items':[{'id':1,'Name':'hpt_pulselaser_fixed_small','BuyPrice':2000},{'id':2,'Name':'Int_PlanetApproachSuite','BuyPrice':0}]");
        // Of the two modules, only the hpt_ one is kept.
        Assert.Equal("hpt_pulselaser_fixed_small", Assert.Single(Rows(DirectSyncWorker.Obj(EddnEvents.Map(outfitting, context, true, false)["message"])["modules"]))["Name"]);
    }

    [Fact]
    public void InaraMapTracksCreditsRanksMaterialsAndCargoAcrossEvents()
    {
        // c is shared by every map call, so each event sees the credits, materials and cargo left
        // by earlier ones.
        var c = new DirectSyncWorker.Context { system = "Sol", station = "Abraham", ship = "anaconda", shipId = 3 };
        // Each journal event maps to the JSON of its [eventName, eventData] pairs.
        Func<string, string> map = text => Json.Serialize(InaraEvents.Map(Body(Q("{'timestamp':'2026-01-01T10:00:00Z','event':" + text + "}")), c)
            .Select(x => new[] { x["eventName"], x["eventData"] })).Replace('"', '\'');
        // A purchase before any LoadGame maps to nothing.
        Assert.Equal("[]", map("'MarketBuy','Type':'gold','Count':2,'TotalCost':50"));
        // Sets the tracked credits to 100.
        map("'LoadGame','Credits':100,'Loan':0");
        // Refuelling for 250 from 100 would go negative and is held at 0.
        Assert.Equal("[['setCommanderCredits',{'commanderCredits':0}]]", map("'RefuelAll','Cost':250"));
        // Organic data adds each item's Value plus Bonus, 0 + 1000 + 500 = 1500; the TotalEarnings
        // of 1 is not what is used.
        Assert.Equal("[['setCommanderCredits',{'commanderCredits':1500}]]", map("'SellOrganicData','TotalEarnings':1,'BioData':[{'Value':1000,'Bonus':500}]"));
        // Combat progress of 50 percent becomes 0.5.
        Assert.Equal("[['setCommanderRankPilot',[{'rankName':'combat','rankProgress':0.5}]]]", map("'Progress','Combat':50"));
        // A negative count is held at 0 and the unnamed material is skipped.
        Assert.Equal("[['setCommanderInventoryMaterialsItem',{'itemName':'iron','itemCount':0}]]", map("'Materials','Raw':[{'Name':'iron','Count':-3},{'Name':'','Count':5}]"));
        // Adds the encoded material code with count 1 to the tracked set.
        map("'Materials','Manufactured':[],'Encoded':[{'Name':'code','Count':1}]");
        // Collecting 2 Iron raises iron from 0 to 2 under its lowercase name and re-sends the
        // whole material list.
        Assert.Equal("[['setCommanderInventoryMaterials',[{'itemName':'iron','itemCount':2},{'itemName':'code','itemCount':1}]]]",
            map("'MaterialCollected','Category':'raw','Name':'Iron','Count':2"));
        // Both spellings count as gold, 1 + 2 = 3, so selling 2 below leaves 1.
        map("'Cargo','Vessel':'Ship','Inventory':[{'Name':'gold','Count':1},{'Name':'Gold','Count':2}]");
        Assert.Contains("['setCommanderInventoryCargo',[{'itemName':'gold','itemCount':1}]]", map("'MarketSell','Type':'gold','Count':2,'TotalSale':10"));
        // An automatic touchdown maps to nothing.
        Assert.Equal("[]", map("'Touchdown','PlayerControlled':false,'Body':'Sol 3'"));
        // A docked Location takes its system and station from the context.
        Assert.Equal("[['setCommanderTravelLocation',{'starsystemName':'Sol','stationName':'Abraham'}]]", map("'Location','Docked':true"));
    }
}
