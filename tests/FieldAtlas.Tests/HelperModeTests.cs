/*
 * Runs the built Solo executable as a child process in each of its three helper modes and checks
 * its exit code, stdout and stderr. The settings test points HOME at a per-test temporary folder,
 * so both the default journal path and a `%HOME%` value in a Mono registry file resolve inside it.
 * The vault test round-trips bytes through current-user data protection and checks that malformed
 * input fails with exit code 1. The worker test starts a local HTTP server, sends one JSON config
 * line on stdin, waits for a POST, then closes stdin and expects a clean exit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

// Solo.Main's helper modes run as the engine runs them: S4 --installation-settings,
// S5 --vault-protect/--vault-unprotect and S6 --worker.
public class HelperModeTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each fact, so each test gets its own folder, and Dispose
    /// removes it.
    /// </summary>
    readonly TempDir temp = new TempDir();

    public void Dispose() { temp.Dispose(); }

    [Fact]
    public void InstallationSettingsPrintConfiguredAndDefaultJournalFoldersAsJson()
    {
        // Only HOME is overridden, so the expected default folder below has to be built from the
        // same temp path.
        var env = new Dictionary<string, string> { { "HOME", temp.Path } };
        var fallback = Path.Combine(temp.Path, "Saved Games", "Frontier Developments", "Elite Dangerous");
        // Runs before any settings file exists, so the expected reply pairs an empty journalFolder
        // with the computed default.
        var defaults = TestProgram.Run("Field-Atlas-Solo.exe", "--installation-settings --defaults-only", null, env);
        Assert.Equal(0, defaults.ExitCode);
        // An exact string comparison, so the key order and the escaping of the path are part of
        // the contract.
        Assert.Equal("{\"journalFolder\":\"\",\"defaultJournalFolder\":\"" + fallback + "\"}", defaults.Output);

        // Stores JournalFolder as a string whose text begins with `%HOME%`. The next run must
        // expand it from the HOME given in env.
        temp.Write(".mono/registry/CurrentUser/software/fieldatlassolo/values.xml",
            "<values>\n<value name=\"JournalFolder\" type=\"string\">%HOME%/Journals</value>\n</values>\n");
        var configured = TestProgram.Run("Field-Atlas-Solo.exe", "--installation-settings", null, env);
        Assert.Equal(0, configured.ExitCode);
        // Only the configured folder is checked here; the default that follows the comma is not
        // checked again.
        Assert.StartsWith("{\"journalFolder\":\"" + temp.Path + "/Journals" + "\",", configured.Output);
    }

    [Fact]
    public void VaultProtectsForThisUserAndUnprotectsBase64FromStdin()
    {
        // Includes 0 and bytes above 250, so the payload is not valid text and only passes through
        // stdin because it is sent as base64.
        var secret = new byte[] { 0, 1, 2, 250, 255 };
        var protect = TestProgram.Run("Field-Atlas-Solo.exe", "--vault-protect", Convert.ToBase64String(secret) + "\n");
        Assert.Equal(0, protect.ExitCode);
        // Stdout must be bare base64, or FromBase64String throws and the test fails.
        var sealedBytes = Convert.FromBase64String(protect.Output);
        Assert.NotEqual(secret, sealedBytes);
        // Unprotect with null entropy and CurrentUser scope only succeeds if the helper sealed the
        // bytes the same way.
        Assert.Equal(secret, System.Security.Cryptography.ProtectedData.Unprotect(sealedBytes, null, System.Security.Cryptography.DataProtectionScope.CurrentUser));

        // Passes the sealed base64 output straight back in, so the round trip must return the
        // original encoding.
        var unprotect = TestProgram.Run("Field-Atlas-Solo.exe", "--vault-unprotect", protect.Output);
        Assert.Equal(0, unprotect.ExitCode);
        Assert.Equal(Convert.ToBase64String(secret), unprotect.Output);

        // Invalid base64 must give exit code 1, nothing on stdout, and the exception type name on
        // stderr.
        var garbage = TestProgram.Run("Field-Atlas-Solo.exe", "--vault-unprotect", "not base64!");
        Assert.Equal(1, garbage.ExitCode);
        Assert.Equal("", garbage.Output);
        Assert.Contains("FormatException", garbage.Error);
    }

    [Fact]
    public void WorkerSharesFromOneConfigLineUntilStdinCloses()
    {
        temp.Write("journals/Journal.2026-01-01T100000.01.log", "{\"event\":\"LoadGame\",\"Commander\":\"One\"}\n");
        // A GET receives a services object listing only edsm; every other request receives a bare
        // ok reply.
        using (var server = new TestServer(r => TestServer.Reply(200, r.Method == "GET"
            ? "{\"ok\":true,\"services\":{\"edsm\":{\"revision\":\"1\",\"enabled\":false}}}" : "{\"ok\":true}")))
        using (var worker = TestProgram.Start("Field-Atlas-Solo.exe", "--worker"))
        try
        {
            // Reading stderr starts before the config line is written, so a full stderr pipe
            // cannot stall the worker. The result is only read once the worker has exited.
            var error = worker.StandardError.ReadToEndAsync();
            // The whole config is one line: the server origin with a trailing slash, the bearer
            // key, the journal folder and a data folder.
            worker.StandardInput.WriteLine(new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(
                new { origin = server.Url + "/", key = "worker-key", folder = temp["journals"], data = temp["data"] }));
            worker.StandardInput.Flush();
            // Polls every 50 ms, for up to 30 s, until any POST arrives. It fails early if the
            // worker exits, and shows its stderr.
            for (var limit = DateTime.UtcNow.AddSeconds(30); !server.Requests.Any(r => r.Method == "POST"); Thread.Sleep(50))
                Assert.True(DateTime.UtcNow < limit && !worker.HasExited, "no report from the worker: " + (worker.HasExited ? error.Result : ""));
            Assert.False(worker.HasExited);
            // Closing stdin is the stop signal. The worker must exit within 15 s with code 0.
            worker.StandardInput.Close();
            Assert.True(worker.WaitForExit(15000), "worker did not stop when stdin closed");
            Assert.Equal(0, worker.ExitCode);

            var get = server.Requests.First();
            // The first request must be the third-party GET, carrying the key from the config line
            // as a Bearer token.
            Assert.Equal(new[] { "GET /api/journal-upload?action=third-party", "Bearer worker-key" }, new[] { get.Method + " " + get.Path + get.Query, get.Headers["Authorization"] });
            var report = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, Dictionary<string, object>>>(
                server.Requests.First(r => r.Method == "POST").Body)["services"];
            // The POSTed report holds five services, even though the GET reply named only edsm.
            Assert.Equal(5, report.Count);
        }
        finally { if (!worker.HasExited) worker.Kill(); }
    }
}
