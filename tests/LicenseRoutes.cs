/*
 * Tests the licence routes against the licence server at started.LicenseUrl, in the shared
 * "started" collection. Call sends a request, fails on any non-success status and returns the
 * parsed licence state. Sign-in runs in the background, so Until polls GET /license until a
 * condition holds. One test points the licence URL elsewhere and always sets it back, so later
 * tests reach the server again.
 */
using System.Text.Json;
using Xunit;

namespace Sammelkartenheft.Tests;

/// The licence jobs through the started program's routes, against the licence stand-in. No key is
/// made here: every key entered is refused.
[Collection("started")]
public sealed class LicenseRoutes(Started started)
{
    readonly HttpClient _http = started.Client;

    async Task<JsonElement> Call(HttpMethod method, string url = "/license", string? body = null)
    {
        var response = await started.Send(method, url, body);
        // EnsureSuccessStatusCode throws before parsing, so an error reply fails the test instead
        // of being read as state.
        return JsonDocument.Parse(await response.EnsureSuccessStatusCode().Content.ReadAsStringAsync()).RootElement;
    }

    async Task<JsonElement> Until(Func<JsonElement, bool> done)
    {
        // 200 tries at 100 ms give the background sign-in about 20 seconds.
        for (var tries = 0; tries < 200; tries++)
        {
            var state = await Call(HttpMethod.Get);
            if (done(state)) return state;
            await Task.Delay(100);
        }
        throw new TimeoutException("licence state");
    }

    static string Problem(JsonElement state) => state.GetProperty("problem").GetString()!;

    [Fact]
    public async Task ShowsTheState()
    {
        var state = await Call(HttpMethod.Get);
        Assert.False(state.GetProperty("licensed").GetBoolean());
        // While unlicensed the holder is an empty string, not null.
        Assert.Equal("", state.GetProperty("holder").GetString());
    }

    [Fact]
    public async Task EntersAKeyAndNamesWhatIsWrongWithIt()
    {
        // An empty key, a key without the expected prefix and one that is too short are all
        // reported as "format".
        Assert.Equal("format", Problem(await Call(HttpMethod.Put, body: "")));
        Assert.Equal("format", Problem(await Call(HttpMethod.Put, body: "ABCD-EFGH")));
        Assert.Equal("format", Problem(await Call(HttpMethod.Put, body: "LFE1-ABCD")));
        // Well formed: 130 characters give 81 bytes, but the signature does not hold.
        Assert.Equal("invalid", Problem(await Call(HttpMethod.Put, body: "LFE1-" + new string('0', 130))));
        Assert.False((await Call(HttpMethod.Get)).GetProperty("licensed").GetBoolean());
    }

    [Fact]
    public async Task RemovesTheLicenceAndItsProblem()
    {
        await Call(HttpMethod.Put, body: "nonsense");
        // Removing the licence also clears the problem left by the refused key.
        Assert.Equal("", Problem(await Call(HttpMethod.Delete)));
    }

    [Fact]
    public async Task SignsInThroughTheBrowserAndIsRefused()
    {
        // The reply marks the sign-in as started at once; the code only appears in a later state.
        Assert.True((await Call(HttpMethod.Post, "/license/signin")).GetProperty("signingIn").GetBoolean());
        var code = (await Until(s => s.GetProperty("code").GetString() != "")).GetProperty("code").GetString();
        // The browser lands on the server's link page.
        using var browser = new HttpClient();
        // Visiting the link page with the code lets the server finish the sign-in, which then ends
        // as "no-license".
        await browser.GetStringAsync($"{started.LicenseUrl}/link/{code}");
        var state = await Until(s => !s.GetProperty("signingIn").GetBoolean());
        Assert.Equal("no-license", Problem(state));
        Assert.False(state.GetProperty("licensed").GetBoolean());
    }

    [Fact]
    public async Task CancelsASignInAndLeavesNoProblem()
    {
        await Call(HttpMethod.Post, "/license/signin");
        await Until(s => s.GetProperty("code").GetString() != "");
        var cancelled = await Call(HttpMethod.Delete, "/license/signin");
        Assert.False(cancelled.GetProperty("signingIn").GetBoolean());
        // The sign-in ends in the background and counts the version up once more.
        var version = cancelled.GetProperty("version").GetInt32();
        // Polls until the version rises above the one in the cancel reply, then expects no
        // problem.
        Assert.Equal("", Problem(await Until(s => s.GetProperty("version").GetInt32() > version)));
    }

    [Fact]
    public async Task AnUnreachableServerIsANetworkProblem()
    {
        // Sends the sign-in to a port from Started.FreePort, where it is expected to end as
        // "network".
        Environment.SetEnvironmentVariable("LUKASEDITOR_LICENSE_URL", $"http://127.0.0.1:{Started.FreePort()}");
        // The finally block puts back started.LicenseUrl even when an assert fails, since the
        // other tests in the collection need it.
        try
        {
            await Call(HttpMethod.Post, "/license/signin");
            Assert.Equal("network", Problem(await Until(s => !s.GetProperty("signingIn").GetBoolean())));
        }
        finally { Environment.SetEnvironmentVariable("LUKASEDITOR_LICENSE_URL", started.LicenseUrl); }
    }

    [Fact]
    public async Task TheSealTokenIsEmptyWhileUnlicensed() =>
        Assert.Equal("", await _http.GetStringAsync("/license/seal"));
}
