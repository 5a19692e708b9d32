/*
 * Runs single upload passes against a local TestServer and checks the exit code, the status lines
 * and the saved checkpoint. Each test writes journal files and a config into the temp folder, then
 * calls FieldAtlasUploader.Execute through Once, so every pass reads the same journals and state
 * folders. Some tests call ReadConfig and ApplyJournalReplay directly to pin down their rules
 * without a server. The request log kept by the server lets tests count uploads across passes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

// U1: one upload pass (--once) through FieldAtlasUploader.Execute, and the rules it rests on.
public class UploaderOnceTests : UploaderRun
{
    /// <summary>
    /// Default upload key for every pass; the test with a shorter key shows that one of this shape
    /// is accepted.
    /// </summary>
    internal const string Key = "fa_journal_A1b2C3d4E5f6G7h8I9j0K1l2M3n4O5p6Q7r8S9t0U1v";

    internal static string Config(TempDir temp, string url, string key, string folder)
    {
        // Uses a double-quoted URL, a single-quoted key and a bare path, so each pass also
        // exercises the unquoting rules checked in ReadConfig's test.
        return temp.Write("uploader.conf", "# test\nFIELD_ATLAS_URL=\"" + url + "\"\nFIELD_ATLAS_API_KEY='" + key + "'\nJOURNAL_PATH=" + folder + "\n");
    }

    int Once(string url, string key = Key)
    {
        var conf = Config(temp, url, key, temp["journals"]);
        // Each call rebuilds the config but reuses the same state folder, so checkpoints carry
        // over between passes in one test; the return value is the exit code, 0 for success and 1
        // for failure.
        return FieldAtlasUploader.Execute(new[] { "--once", "--config", conf, "--state-dir", temp["state"] }, true);
    }

    static TestServer.Response Ok(TestServer.Request r)
    {
        // GET answers the connection check, and its account username becomes the "account:
        // cmdr-one" status line; any POST is acknowledged.
        return TestServer.Reply(200, r.Method == "GET" ? "{\"ok\":true,\"serverVersion\":\"9.9\",\"account\":{\"username\":\"cmdr-one\"}}" : "{\"ok\":true}");
    }

    static List<TestServer.Request> Uploads(TestServer server)
    {
        // Only journal uploads are counted, which leaves connection-check GETs out of the tallies.
        return server.Requests.Where(r => r.Method == "POST" && r.Path == "/api/journal-upload").ToList();
    }

    [Fact]
    public void OncePassUploadsCompleteLinesSkipsMenuOnlyKeepsCheckpointAndReportsRevokedKey()
    {
        // Holds only Fileheader, Friends and Shutdown, so it is skipped as menu-only.
        temp.Write("journals/Journal.2026-01-01T090000.01.log", "{\"event\":\"Fileheader\"}\n{\"event\":\"Friends\"}\n{\"event\":\"Shutdown\"}\n");
        var session = "{\"event\":\"Fileheader\"}\n{\"event\":\"LoadGame\",\"Commander\":\"One\"}\n";
        // The trailing fragment has no newline, so only the two finished lines are sent, as the
        // Body assertion shows.
        temp.Write("journals/Journal.2026-01-01T100000.01.log", session + "{\"ev");
        using (var server = new TestServer(Ok))
        {
            Assert.Equal(0, Once(server.Url));
            var upload = Assert.Single(Uploads(server));
            Assert.Equal("?filename=Journal.2026-01-01T100000.01.log", upload.Query);
            Assert.Equal(session, upload.Body);
            Assert.Equal("Bearer " + Key, upload.Headers["Authorization"]);
            Assert.Contains("skipped: Skipped Journal.2026-01-01T090000.01.log - no commander session (startup/menu only).", status);
            Assert.Contains("account: cmdr-one", status);
            Assert.Contains("Journal.2026-01-01T100000.01.log", File.ReadAllText(temp["state/checkpoint.json"]));

            // The checkpoint holds: a second pass sends nothing new.
            Assert.Equal(0, Once(server.Url));
            // Still one upload after the second pass, because the checkpoint already covers the
            // finished lines.
            Assert.Single(Uploads(server));
        }
        using (var server = new TestServer(r => TestServer.Reply(401, "{}")))
        {
            status.Clear();
            // A 401 on the connection check fails the pass with exit code 1.
            Assert.Equal(1, Once(server.Url));
            Assert.Contains("attention: Upload key revoked or account disabled. Create a key in Config & Link and update it in Settings.", status);
        }
    }

    [Fact]
    public void ReadConfigRejectsMalformedFilesAndUnquotesValues()
    {
        // Writes the text to c.conf and returns the message of the Exception that ReadConfig
        // throws for it.
        Func<string, string> error = text => Assert.Throws<Exception>(() => FieldAtlasUploader.ReadConfig(temp.Write("c.conf", text))).Message;
        Assert.Equal("Configuration missing. Put Field-Atlas-Uploader.conf beside the EXE.",
            Assert.Throws<Exception>(() => FieldAtlasUploader.ReadConfig(temp["none.conf"])).Message);
        Assert.Equal("Invalid configuration: use NAME=value on each line.", error("FIELD_ATLAS_URL\n"));
        Assert.Equal("Invalid configuration: use NAME=value on each line.", error("=https://x\n"));
        Assert.Equal("Unknown setting in configuration.", error("OTHER=1\n"));
        Assert.Equal("Duplicate setting in configuration.", error("JOURNAL_PATH=a\nJOURNAL_PATH=b\n"));
        // Lines starting with ';' or '#' and blank lines are ignored, and spaces around name and
        // value are trimmed.
        var values = FieldAtlasUploader.ReadConfig(temp.Write("c.conf", "; note\n# note\n\n FIELD_ATLAS_URL = \"https://a\" \nFIELD_ATLAS_API_KEY='k'\nJOURNAL_PATH=\"c'\n"));
        Assert.Equal("https://a", values["FIELD_ATLAS_URL"]);
        // Looking the key up in lower case shows that setting names match without regard to case.
        Assert.Equal("k", values["field_atlas_api_key"]);
        // Quotes that do not match, here a double quote and then a single quote, are kept as part
        // of the value.
        Assert.Equal("\"c'", values["JOURNAL_PATH"]);
    }

    [Fact]
    public void ExecuteRejectsBadArgumentsOriginKeyAndFolderBeforeAnyRequest()
    {
        Directory.CreateDirectory(temp["journals"]);
        // Rejected in turn: plain HTTP on a non-localhost host, a path, user info and a query
        // string.
        foreach (var url in new[] { "http://atlas.example", "https://atlas.example/app", "https://user@atlas.example", "https://atlas.example/?a=1" })
        {
            Assert.Equal(1, Once(url));
            Assert.Equal("attention: Set FIELD_ATLAS_URL to an HTTPS origin without a path. HTTP is only allowed for localhost.", status.Last());
        }
        Assert.Equal(1, Once("https://atlas.example", "fa_journal_short"));
        Assert.Equal("attention: Paste your personal upload key into Settings (FIELD_ATLAS_API_KEY for legacy clients).", status.Last());
        Directory.Delete(temp["journals"]);
        Assert.Equal(1, Once("https://atlas.example"));
        Assert.Equal("attention: Journal folder not found. Choose the journal folder in Settings.", status.Last());
        // An unknown argument fails with the usage line before any config is read.
        Assert.Equal(1, FieldAtlasUploader.Execute(new[] { "--once", "--bogus" }, true));
        Assert.Equal("attention: Usage: Field-Atlas-Uploader.exe [--once] [--config path] [--state-dir path]", status.Last());
        // Once SoloDesktop.Current holds an empty folder, the pass reports a different folder
        // message.
        SoloDesktop.Current = new SoloDesktop.Config { folder = "" };
        Assert.Equal(1, Once("https://atlas.example"));
        Assert.Equal("attention: Choose your journal folder in Settings or Config & Link.", status.Last());
    }

    [Fact]
    public void OnlyFinishedLinesCountAndMenuOnlyNeedsAHeaderAndACompleteFile()
    {
        // Menu-only so far but still being written: neither uploaded nor marked done.
        var growing = temp.Write("journals/Journal.2026-01-02T100000.01.log",
            "{\"event\":\"Fileheader\"}\n{\"event\":\"Friends\"}\n{\"event\":\"Lo");
        // A header without a newline is unfinished, so nothing is sent yet.
        temp.Write("journals/Journal.2026-01-02T110000.01.log", "{\"event\":\"Fileheader\"}");
        // A finished Friends line with no Fileheader is uploaded, because the menu-only skip needs
        // a header.
        temp.Write("journals/Journal.2026-01-02T120000.01.log", "{\"event\":\"Friends\"}\n");
        // A finished line that is not JSON keeps the file from counting as menu-only, so it is
        // uploaded.
        temp.Write("journals/Journal.2026-01-02T130000.01.log", "{\"event\":\"Fileheader\"}\nnot json\n");
        // The final byte 10 is a newline, so the line counts as finished and the file is uploaded
        // whatever its other bytes are.
        File.WriteAllBytes(temp["journals/Journal.2026-01-02T140000.01.log"], new byte[] { (byte)'{', 0xC3, 0x28, (byte)'}', 10 });
        using (var server = new TestServer(Ok))
        {
            Assert.Equal(0, Once(server.Url));
            // "?filename=Journal.2026-01-02T" is 29 characters, so Substring(29, 6) takes the time
            // part, for example "120000".
            Assert.Equal(new[] { "120000", "130000", "140000" }, Uploads(server).Select(r => r.Query.Substring(29, 6)));
            Assert.DoesNotContain(status, s => s.StartsWith("skipped"));

            // Completes the LoadGame line, so the next pass sees a commander session and uploads
            // the file it left alone before.
            File.AppendAllText(growing, "adGame\",\"Commander\":\"One\"}\n");
            Assert.Equal(0, Once(server.Url));
            var last = Uploads(server).Last();
            Assert.Equal("?filename=Journal.2026-01-02T100000.01.log", last.Query);
            Assert.EndsWith("\"Commander\":\"One\"}\n", last.Body);
            // Three uploads from the first pass plus one from the second.
            Assert.Equal(4, Uploads(server).Count);
        }
    }

    [Fact]
    public void ServerFailuresBecomeOneLineReasonsAndAFailedPassExitsOne()
    {
        // Captured by the handler, so changing it before each pass switches how the same server
        // fails.
        string mode = "";
        Func<TestServer.Request, TestServer.Response> handler = r =>
        {
            // The expected text shows that CR and LF in an error become one space each: "database
            // down".
            if (r.Method == "GET" && mode == "check-500") return TestServer.Reply(500, "{\"error\":\"database\\r\\ndown\"}");
            if (r.Method == "GET" && mode == "check-not-ok") return TestServer.Reply(200, "{\"ok\":false}");
            if (r.Method == "GET" && mode == "redirect") return new TestServer.Response { Status = 302, Body = "" };
            if (r.Method == "POST" && r.Path == "/api/journal-upload" && mode == "upload-503") return TestServer.Reply(503, "");
            // The 300-character error appears cut to 240 characters in the expected status line.
            if (r.Method == "POST" && r.Path == "/api/journal-upload" && mode == "upload-long") return TestServer.Reply(500, "{\"error\":\"" + new string('x', 300) + "\"}");
            return Ok(r);
        };
        temp.Write("journals/Journal.2026-01-03T100000.01.log", "{\"event\":\"LoadGame\"}\n");
        using (var server = new TestServer(handler))
        {
            // Any failed connection check is followed by this retry line.
            const string Down = "retry: Server connection unavailable. Journals retained; retrying in 30 seconds.";
            const string Name = "Journal.2026-01-03T100000.01.log - ";
            var expected = new Dictionary<string, string[]> {
                { "check-500", new[] { "retry: Connection check failed. Server returned HTTP 500. database  down", Down } },
                { "check-not-ok", new[] { "retry: Connection check failed. Server did not acknowledge the connection check.", Down } },
                { "redirect", new[] { "retry: Connection check failed. Server returned HTTP 302. Connection check was not acknowledged; will retry.", Down } },
                { "upload-503", new[] { "pending: Not synced: " + Name + "Server returned HTTP 503. Upload was not acknowledged; will retry.",
                    "pending: Connected. Journals pending; retrying in 30 seconds. " + Name + "Server returned HTTP 503. Upload was not acknowledged; will retry." } },
                { "upload-long", new[] { "pending: Not synced: " + Name + "Server returned HTTP 500. " + new string('x', 240) } },
            };
            foreach (var pair in expected)
            {
                mode = pair.Key; status.Clear();
                // Every failure mode ends the pass with exit code 1.
                Assert.Equal(1, Once(server.Url));
                foreach (var line in pair.Value) Assert.Contains(line, status);
            }
            var checkpoint = temp["state/checkpoint.json"];
            // No failing mode recorded the journal in the checkpoint, so it will be sent again on
            // a later pass.
            Assert.DoesNotContain("Journal.2026-01-03", File.Exists(checkpoint) ? File.ReadAllText(checkpoint) : "");
        }
    }

    [Fact]
    public void JournalReplayTokenClearsTheCheckpointOncePerToken()
    {
        var checkpoint = new FieldAtlasUploader.Checkpoint { journalReplayToken = "a" };
        checkpoint.files["Journal.1.log"] = "1:1";
        // A null token stands for a response that has no journalReplayToken entry at all.
        Func<object, bool> apply = token => FieldAtlasUploader.ApplyJournalReplay(checkpoint,
            token == null ? new Dictionary<string, object>() : new Dictionary<string, object> { { "journalReplayToken", token } });
        Assert.False(apply(null));
        Assert.False(apply(" "));
        Assert.False(apply(7));
        // A missing token, a blank one, a non-string one or the one already stored clears nothing
        // and returns false.
        Assert.False(apply("a"));
        Assert.Single(checkpoint.files);
        // A new string token clears every file entry and is stored, so calling again with "b"
        // leaves the files in place.
        Assert.True(apply("b"));
        Assert.Empty(checkpoint.files);
        Assert.Equal("b", checkpoint.journalReplayToken);
        checkpoint.files["Journal.1.log"] = "1:1";
        Assert.False(apply("b"));
        Assert.Single(checkpoint.files);
    }
}
