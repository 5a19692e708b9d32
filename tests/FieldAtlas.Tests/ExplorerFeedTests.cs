/*
 * Tests the live feed against a TestServer in three ways: a whole --live-once run of the program,
 * the ExplorerFeed cursor across successful, failed and new-session passes, and which
 * SoloCloudFeed settings create a feed. Bodies are compared with journal text built by Line, which
 * shows that the original lines are sent unchanged and in order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Xunit;

// U2: one live pass (--live-once) and the ExplorerFeed cursor rules; S10: the Solo cloud feed.
public class ExplorerFeedTests : UploaderRun
{
    /// <summary>
    /// Builds one journal line ending in a newline; extra is placed inside the object after the
    /// event name.
    /// </summary>
    static string Line(string evt, string extra = "")
    {
        return "{\"timestamp\":\"2026-01-02T10:00:00Z\",\"event\":\"" + evt + "\"" + extra + "}\n";
    }

    static List<TestServer.Request> Live(TestServer server)
    {
        return server.Requests.Where(r => r.Path == "/api/companion/live").ToList();
    }

    [Fact]
    public void LiveOnceSendsTheCurrentSessionsExplorationEventsOnly()
    {
        // An older session whose events must not be sent.
        temp.Write("journals/Journal.2026-01-01T080000.01.log", Line("Fileheader") + Line("FSDJump", ",\"StarSystem\":\"Old\""));
        temp.Write("journals/Journal.2026-01-02T100000.01.log", Line("Fileheader") + Line("LoadGame", ",\"Commander\":\"One\"")
            + Line("Music") + Line("FSDJump", ",\"StarSystem\":\"Sol\"") + Line("Continued", ",\"Part\":2"));
        // The ScanOrganic line has no newline, so it counts as still being written.
        temp.Write("journals/Journal.2026-01-02T120000.02.log", Line("Fileheader", ",\"part\":2") + Line("Scan", ",\"BodyName\":\"Sol 3\"")
            + "{\"event\":\"ScanOrganic\"");
        using (var server = new TestServer(r => TestServer.Reply(200, "{\"ok\":true}")))
        {
            var conf = UploaderOnceTests.Config(temp, server.Url, UploaderOnceTests.Key, temp["journals"]);
            Assert.Equal(0, FieldAtlasUploader.Execute(new[] { "--live-once", "--config", conf, "--state-dir", temp["state"] }, true));
            var post = Assert.Single(Live(server));
            // Fileheader, Music and Continued are filtered out, and the unfinished ScanOrganic
            // line is held back.
            Assert.Equal(Line("LoadGame", ",\"Commander\":\"One\"") + Line("FSDJump", ",\"StarSystem\":\"Sol\"") + Line("Scan", ",\"BodyName\":\"Sol 3\""), post.Body);
            Assert.StartsWith("application/x-ndjson", post.Headers["Content-Type"]);
            Assert.Equal("Bearer " + UploaderOnceTests.Key, post.Headers["Authorization"]);
            // A live pass uploads no journal files.
            Assert.DoesNotContain(server.Requests, r => r.Method == "POST" && r.Path == "/api/journal-upload");
        }
    }

    [Fact]
    public void FeedResumesAfterSentLinesKeepsItsCursorOnFailureAndRestartsOnANewSession()
    {
        string reply = "{\"ok\":true}"; int code = 200;
        var retries = new List<string>();
        var first = temp.Write("journals/Journal.2026-01-02T100000.01.log", Line("LoadGame") + Line("FSDJump"));
        using (var server = new TestServer(r => TestServer.Reply(code, reply)))
        using (var feed = new ExplorerFeed(new Uri(server.Url + "/"), UploaderOnceTests.Key, temp["journals"], CancellationToken.None, false, retries.Add))
        {
            feed.Pump();
            // The second pass finds no new complete lines, so it makes no request.
            feed.Pump();
            Assert.Single(Live(server));

            // One complete Scan line and the start of another that has no newline.
            File.AppendAllText(first, Line("Scan") + "{\"event\":\"Sc");
            code = 500;
            // The 500 fails the pass, and so does the string "true" that follows; the cursor
            // stays, so each of the three passes posts the same Scan line.
            feed.Pump();
            code = 200; reply = "{\"ok\":\"true\"}";
            feed.Pump();
            Assert.Equal(new[] { "Server returned HTTP 500.", "Server did not acknowledge the live events." }, retries);
            reply = "{\"ok\":true}";
            feed.Pump();
            Assert.Equal(new[] { Line("Scan"), Line("Scan"), Line("Scan") }, Live(server).Skip(1).Select(r => r.Body));

            // The later file starts a new session, so the cursor file is no longer in it. The feed
            // sends that file from offset 0, and the line just completed in the old file is not
            // sent.
            File.AppendAllText(first, "an\"}\n");
            var second = temp.Write("journals/Journal.2026-01-02T130000.01.log", Line("Location"));
            feed.Pump();
            Assert.Equal(Line("Location"), Live(server).Last().Body);

            // A damaged line the game finished with a newline is skipped, not retried forever.
            File.AppendAllText(second, "{\"event\":\"Scan\",\"Bo\n" + Line("FSSDiscoveryScan"));
            feed.Pump();
            Assert.Equal(Line("FSSDiscoveryScan"), Live(server).Last().Body);
        }
        // Only the two failures above reached the retry callback.
        Assert.Equal(2, retries.Count);
    }

    [Fact]
    public void SoloCloudFeedIsLiveOnlyWithACloudKeyOutsideDemo()
    {
        // Read through reflection because the field is private.
        var field = typeof(SoloCloudFeed).GetField("feed", BindingFlags.Instance | BindingFlags.NonPublic);
        // No settings, an empty cloud key, demo mode with a key, and a valid key; only the last
        // should create a feed.
        var configs = new[] { null, new SoloDesktop.Config { cloudKey = "" }, new SoloDesktop.Config { cloudKey = "c", demo = true },
            new SoloDesktop.Config { cloudKey = "cloud-key" } };
        foreach (var config in configs)
        {
            SoloDesktop.Current = config;
            using (var cloud = new SoloCloudFeed(temp.Path, CancellationToken.None, false))
            {
                var feed = (ExplorerFeed)field.GetValue(cloud);
                Assert.Equal(config != null && config.cloudKey == "cloud-key", feed != null);
                // The folder holds no journals, so this must return without reaching any server.
                cloud.Pump(); // an empty folder: nothing to send, nothing reached
                if (feed == null) continue;
                // The endpoint is derived from the cloud settings rather than from any configured
                // server.
                var endpoint = (Uri)typeof(ExplorerFeed).GetField("endpoint", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(feed);
                Assert.Equal("https://cloud-feed.example/api/companion/live", endpoint.ToString());
            }
        }
    }
}
