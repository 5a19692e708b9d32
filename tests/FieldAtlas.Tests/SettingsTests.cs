/*
 * Tests the uploader's settings: field validation, saving with the key kept out of the settings
 * file in a separate protected credential, loading and migrating older forms (legacy .conf and
 * version 1 JSON), refusing broken or mismatched credentials, and the verbose log's redaction and
 * failure handling. Each test runs with the game probe reporting closed and with credentials
 * redirected into a per-test temporary folder. The constructor swaps in these static hooks, and
 * Dispose puts back the captured originals so later tests start from the defaults.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

// U4 (non-GUI part): settings validation, saving with a separate protected credential, the legacy
// .conf import and the verbose log's redaction.
public class SettingsTests : IDisposable
{
    const string Key = UploaderOnceTests.Key;
    /// <summary>
    /// Every load failure in the migration test is expected to surface as this one message,
    /// whatever its cause.
    /// </summary>
    const string Unreadable = "Saved settings or separate credentials could not be opened or migrated for this Windows user. Check folder access, or enter your connection details in Settings and save again.";
    readonly TempDir temp = new TempDir();
    /// <summary>
    /// These are captured before the constructor overrides them, so Dispose can restore the real
    /// probe and credential folder.
    /// </summary>
    readonly Func<bool> probe = GameActivity.Probe;
    readonly string credentialRoot = UploaderSettings.CredentialRoot;

    public SettingsTests()
    {
        SoloDesktop.Current = null;
        FieldAtlasUploader.ResetRun();
        GameActivity.Probe = () => false;
        // Credential files land here, which lets Credentials() count them.
        UploaderSettings.CredentialRoot = temp["credentials"];
        // Validate checks that the journal folder exists, so the tests' settings need a real one.
        Directory.CreateDirectory(temp["journals"]);
    }

    /// <summary>
    /// Also resets the UploaderLog settings changed by the log test and the ThirdPartySync hooks to
    /// their defaults.
    /// </summary>
    public void Dispose()
    {
        GameActivity.Probe = probe;
        ThirdPartySync.Diagnostic = delegate { };
        ThirdPartySync.RememberSecret = delegate { };
        ThirdPartySync.AutomaticWorkAllowed = () => GameActivity.Running();
        UploaderSettings.CredentialRoot = credentialRoot;
        UploaderLog.Configure(false, null);
        UploaderLog.SetCommander("");
        UploaderLog.Failed = delegate { };
        FieldAtlasUploader.ResetRun();
        // The temporary folder goes last, after Configure(false, null) has pointed the log away
        // from its logs folder.
        temp.Dispose();
    }

    /// <summary>
    /// Searches subfolders too, and returns an empty array before the first save creates the
    /// folder.
    /// </summary>
    string[] Credentials()
    {
        return Directory.Exists(temp["credentials"]) ? Directory.GetFiles(temp["credentials"], "*.json", SearchOption.AllDirectories) : new string[0];
    }

    [Fact]
    public void SavedSettingsKeepTheKeyProtectedApartAndDriveAnUploadPass()
    {
        var path = temp["settings/settings.json"];
        using (var server = new TestServer(r => TestServer.Reply(200, "{\"ok\":true}")))
        {
            // The trailing slash and the spaces around the key test normalisation: the saved url
            // has no slash, as checked below, and the key loads back trimmed.
            var settings = new UploaderSettings { Url = server.Url + "/", ApiKey = " " + Key + " ", JournalPath = temp["journals"] };
            settings.Save(path);
            // Saving twice must reuse the credential, so Assert.Single below still finds one file.
            settings.Save(path);
            var text = File.ReadAllText(path);
            Assert.DoesNotContain(Key, text);
            Assert.Contains("\"url\":\"" + server.Url + "\"", text);
            var credential = Assert.Single(Credentials());
            Assert.DoesNotContain(Key, File.ReadAllText(credential));
            Assert.Contains("protectedKey", File.ReadAllText(credential));

            var loaded = UploaderSettings.Load(path, null);
            Assert.Equal(Key, loaded.ApiKey);
            Assert.Equal(temp["journals"], loaded.JournalPath);

            // One --once pass with the saved settings must exit 0 and send the loaded key to the
            // test server as a Bearer token.
            Assert.Equal(0, FieldAtlasUploader.Execute(new[] { "--once", "--settings", path, "--state-dir", temp["state"] }, true));
            Assert.Equal("Bearer " + Key, server.Requests.First().Headers["Authorization"]);
        }

        // A legacy Field-Atlas-Uploader.conf is imported once and saved in the new form.
        var legacy = temp.Write("Field-Atlas-Uploader.conf", "FIELD_ATLAS_URL=https://fieldatlas.legacy.example/\nFIELD_ATLAS_API_KEY=" + Key + "\nJOURNAL_PATH=" + temp["journals"] + "\n");
        // imported.json does not exist yet, so Load falls back to the .conf, replaces the legacy
        // URL with HostedOrigin and writes the result to imported.json.
        var imported = UploaderSettings.Load(temp["imported.json"], legacy);
        Assert.Equal(UploaderSettings.HostedOrigin, imported.Url);
        Assert.Equal(Key, imported.ApiKey);
        Assert.Contains("\"url\":\"https://edfa.example\"", File.ReadAllText(temp["imported.json"]));
        // There are two credential files: the one from the saves above plus a new one for the
        // imported settings.
        Assert.Equal(2, Credentials().Length);
    }

    [Fact]
    public void ValidateNamesTheFirstBadField()
    {
        const string Origin = "Enter an HTTPS server address without a path. HTTP is allowed only for localhost.";
        // Each array holds the URL, key and journal folder. The arrays compare by reference, which
        // is harmless because they are only iterated.
        var cases = new Dictionary<string[], string> {
            { new[] { "http://atlas.example", Key, temp["journals"] }, Origin },
            { new[] { "https://atlas.example/path", Key, temp["journals"] }, Origin },
            { new[] { "https://atlas.example/?q=1", Key, temp["journals"] }, Origin },
            { new[] { "https://atlas.example", Key + "x", temp["journals"] }, "Paste your personal journal upload key from Field Atlas Connections." },
            { new[] { "http://localhost:4000", Key, temp["missing"] }, "Journal folder not found. Choose your Elite Dangerous journal folder." },
        };
        // The last case passes the URL check, since plain HTTP is accepted for localhost, and
        // fails only on the missing folder.
        foreach (var pair in cases)
        {
            var settings = new UploaderSettings { Url = pair.Key[0], ApiKey = pair.Key[1], JournalPath = pair.Key[2] };
            Assert.Equal(pair.Value, Assert.Throws<Exception>(() => settings.Validate()).Message);
        }
        new UploaderSettings { Url = "http://127.0.0.1:4000", ApiKey = Key, JournalPath = temp["journals"] }.Validate();
    }

    [Fact]
    public void LoadMigratesOldFormsAndRefusesMismatchedOrBrokenCredentials()
    {
        // With neither file present, Load returns defaults whose URL is HostedOrigin.
        Assert.Equal(UploaderSettings.HostedOrigin, UploaderSettings.Load(temp["none.json"], temp["none.conf"]).Url);

        // Builds a version 1 file the old way, with the key protected inline by DPAPI for the
        // current user.
        var protectedKey = Convert.ToBase64String(System.Security.Cryptography.ProtectedData.Protect(
            System.Text.Encoding.UTF8.GetBytes(Key), null, System.Security.Cryptography.DataProtectionScope.CurrentUser));
        var v1 = temp.Write("v1.json", "{\"version\":1,\"url\":\"https://fieldatlas.legacy.example\",\"protectedKey\":\"" + protectedKey + "\"}");
        // Loading it rewrites the file in place as version 2, moves the key into a credential file
        // and replaces the URL with HostedOrigin.
        var migrated = UploaderSettings.Load(v1, null);
        Assert.Equal(Key, migrated.ApiKey);
        Assert.Equal(UploaderSettings.HostedOrigin, migrated.Url);
        Assert.Contains("\"version\":2", File.ReadAllText(v1));
        Assert.DoesNotContain(protectedKey, File.ReadAllText(v1));

        // The credential's file name is the id that the settings file refers to.
        var id = Path.GetFileNameWithoutExtension(Assert.Single(Credentials()));
        // This uses the same credential id with a different URL; the credential no longer matches,
        // so the load is refused.
        File.WriteAllText(v1, "{\"version\":2,\"url\":\"https://other.example\",\"credentialId\":\"" + id + "\"}");
        Assert.Equal(Unreadable, Assert.Throws<Exception>(() => UploaderSettings.Load(v1, null)).Message);
        // Also refused: a second file reusing v1's credential, an id that climbs out of the
        // credential folder, an unknown version, and text that isn't JSON.
        foreach (var text in new[] {
            "{\"version\":2,\"url\":\"https://edfa.example\",\"credentialId\":\"" + id + "\"}",   // another file's credential
            "{\"version\":2,\"url\":\"https://edfa.example\",\"credentialId\":\"../../x\"}",
            "{\"version\":3,\"url\":\"https://edfa.example\"}",
            "not json" })
            Assert.Equal(Unreadable, Assert.Throws<Exception>(() => UploaderSettings.Load(temp.Write("bad.json", text), null)).Message);
    }

    [Fact]
    public void VerboseLogWritesDailyCommanderFilesWithSecretsRedactedAndStopsOnFailure()
    {
        // The '/', '+' and '&' make the URL-escaped form differ from the raw secret, so both forms
        // must be redacted.
        var secret = "sk-live/+&secret";
        // In the file name asserted below, the name is lowercased, spaces become hyphens and the
        // '!' is dropped, after a "cmdr-" prefix.
        UploaderLog.SetCommander("Cmdr Alpha Beta!");
        // A fixed clock makes the date in the file name and each line's timestamp predictable.
        UploaderLog.Configure(true, secret, temp["logs"], () => new DateTime(2026, 3, 4, 5, 6, 7));
        // Besides the configured secret, a fa_journal_ token of 43 characters must be redacted
        // without being configured.
        UploaderLog.Write("info", "key " + secret + " url " + Uri.EscapeDataString(secret) + " other fa_journal_" + new string('z', 43));
        // Covers a Bearer token, an api_key query value and JSON password and protectedKey values.
        // The CRLF must split the message into two log lines.
        UploaderLog.Write("info", "Authorization: Bearer abc.def~ghi== api_key=12345&x=1 {\"password\":\"hunter2\",\"protectedKey\": \"AQID\"}\r\nsecond line");
        UploaderLog.Exception("Upload failed", new Exception("with " + secret));
        var file = Assert.Single(Directory.GetFiles(temp["logs"]));
        Assert.Equal("field-atlas-2026-03-04-cmdr-cmdr-alpha-beta.log", Path.GetFileName(file));
        var text = File.ReadAllText(file);
        // The absence of "\r" shows that a CRLF inside a message is not carried into the file.
        foreach (var leaked in new[] { "sk-live", Uri.EscapeDataString(secret), "zzzz", "abc.def", "12345", "hunter2", "AQID", "\r" })
            Assert.DoesNotContain(leaked, text);
        Assert.Contains("[logging] Verbose logging enabled for client S-1.0.0.", text);
        Assert.Contains("Bearer [REDACTED] api_key=[REDACTED]&x=1", text);
        Assert.Contains(" [info] second line", text);
        // There are five stamped lines: the enabled banner, the first write, the two lines of the
        // second write, and the exception.
        Assert.Equal(5, text.Split('\n').Count(l => l.StartsWith("2026-03-04T05:06:07.000")));

        var failures = new List<string>();
        UploaderLog.Failed = failures.Add;
        Directory.Delete(temp["logs"], true);
        // Putting a file where the folder was makes the next write fail.
        File.WriteAllText(temp["logs"], "a file where the folder should be");
        UploaderLog.Write("info", "lost");
        UploaderLog.Write("info", "lost again");
        // Only the first failure is reported: logging stops, so the second write is dropped
        // silently.
        Assert.Single(failures);
        Assert.StartsWith("Verbose logging stopped", failures[0]);
    }
}
