/*
 * Tests UploaderAutoUpdatePreference.Request against a handler that records the request, so no
 * network is used. One test checks that a call without a value sends an authenticated GET, and a
 * call with a value sends a JSON POST of enabled and the consent version. The other test checks
 * which origins are refused, the error texts for a failed status and for malformed replies, and
 * that an oversized reply is rejected.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// U7: the auto-update client toggle reads and saves the server's preference.
public class AutoUpdatePreferenceTests
{
    /// <summary>
    /// Keeps the last request and its body, and answers every request with Status and Reply as
    /// JSON.
    /// </summary>
    sealed class Handler : HttpMessageHandler
    {
        internal HttpRequestMessage Request; internal string Body;
        internal HttpStatusCode Status = HttpStatusCode.OK; internal string Reply = "";
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
        {
            Request = request;
            // The body is null when there is no content, which is how the GET case is shown to
            // send none.
            Body = request.Content == null ? null : await request.Content.ReadAsStringAsync();
            return new HttpResponseMessage(Status) { Content = new StringContent(Reply, Encoding.UTF8, "application/json") };
        }
    }

    static readonly Uri Origin = new Uri("https://atlas.example/");

    /// <summary>
    /// With enabled left null the call is a read; with a value it saves.
    /// </summary>
    static UploaderAutoUpdatePreference Request(Handler handler, bool? enabled = null, string consent = null, Uri origin = null)
    {
        return UploaderAutoUpdatePreference.Request(origin ?? Origin, "key-1", enabled, consent, handler).GetAwaiter().GetResult();
    }

    [Fact]
    public void ReadsAndSavesThePreferenceWithTheConsentVersion()
    {
        var handler = new Handler { Reply = "{\"ok\":true,\"autoUpdateEnabled\":true,\"updateConsentVersion\":\"2026-10-30-solo\"}" };
        var read = Request(handler);
        Assert.True(read.Enabled);
        // The consent string in the reply must equal the constant the client supports.
        Assert.Equal(UploaderAutoUpdatePreference.SupportedConsent, read.ConsentVersion);
        Assert.Equal(HttpMethod.Get, handler.Request.Method);
        Assert.Equal("https://atlas.example/api/journal-upload?action=auto-update", handler.Request.RequestUri.ToString());
        Assert.Equal("Bearer key-1", handler.Request.Headers.Authorization.ToString());
        Assert.Null(handler.Body);

        handler.Reply = "{\"ok\":true,\"autoUpdateEnabled\":false,\"updateConsentVersion\":\"2026-10-30-solo\"}";
        Assert.False(Request(handler, false, null).Enabled);
        Assert.Equal(HttpMethod.Post, handler.Request.Method);
        // A null consent is still sent, explicitly as JSON null.
        Assert.Equal("{\"enabled\":false,\"updateConsentVersion\":null}", handler.Body);
        Request(handler, true, "2026-10-30-solo");
        Assert.Equal("{\"enabled\":true,\"updateConsentVersion\":\"2026-10-30-solo\"}", handler.Body);
    }

    [Fact]
    public void RefusesOtherOriginsFailedRequestsAndMalformedReplies()
    {
        var handler = new Handler();
        // Each is refused: plain http to a non-loopback host, a path, user info, and a query.
        foreach (var origin in new[] { "http://atlas.example/", "https://atlas.example/app", "https://u:p@atlas.example/", "https://atlas.example/?x=1" })
            Assert.Equal("Check the server address in Settings.",
                Assert.Throws<Exception>(() => Request(handler, origin: new Uri(origin))).Message);
        // No request at all reached the handler, so the origin is checked before sending.
        Assert.Null(handler.Request);
        // Plain http is accepted for a loopback address.
        Request(new Handler { Reply = "{\"ok\":true,\"autoUpdateEnabled\":true,\"updateConsentVersion\":\"v\"}" }, origin: new Uri("http://127.0.0.1:9/"));

        // A non-success status gives the connection message, even though the body says ok.
        Assert.Equal("The server could not confirm the update setting. Check your connection, key and server version.",
            Assert.Throws<Exception>(() => Request(new Handler { Status = HttpStatusCode.Forbidden, Reply = "{\"ok\":true}" })).Message);
        // ok and autoUpdateEnabled must be JSON booleans and updateConsentVersion a string. Quoted
        // or numeric lookalikes, and a missing field, all give the same message.
        foreach (var reply in new[] {
            "{\"ok\":\"true\",\"autoUpdateEnabled\":true,\"updateConsentVersion\":\"v\"}",
            "{\"ok\":1,\"autoUpdateEnabled\":true,\"updateConsentVersion\":\"v\"}",
            "{\"ok\":true,\"autoUpdateEnabled\":\"true\",\"updateConsentVersion\":\"v\"}",
            "{\"ok\":true,\"autoUpdateEnabled\":true,\"updateConsentVersion\":2026}",
            "{\"ok\":true,\"autoUpdateEnabled\":true}" })
            Assert.Equal("Update setting unavailable. Update the server and try again.",
                Assert.Throws<Exception>(() => Request(new Handler { Reply = reply })).Message);
        // A reply padded past 17000 characters is rejected even though ok is true.
        Assert.ThrowsAny<Exception>(() => Request(new Handler { Reply = "{\"ok\":true,\"pad\":\"" + new string('x', 17000) + "\"}" }));
    }
}
