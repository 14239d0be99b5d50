/*
 * Exercises video conferences over HTTP and through the SignalR hub at /hubs/videoconference. Each
 * helper call creates a fresh signed-in user, posts Create with that user's antiforgery token, and
 * takes the conference id from the last segment of the redirect Location. Hub connections are
 * either anonymous guests or carry a signed-in user's cookie container. The tests cover sign-in
 * gating, 404s for unknown ids, Join validation, naming by account, signal routing, screen-share
 * takeover between room members, removal after the last Leave, and TURN credentials derived from
 * the configured secret.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;

namespace Dravilor.Workspace.Tests;

[Collection("app")]
public class VideoConferenceTests(AppFixture app)
{
    /// <summary>
    /// Static counter shared by all calls; Interlocked.Increment keeps it consistent under
    /// concurrent calls.
    /// </summary>
    private static int _users;

    /// <summary>A signed-in user's client and cookies, with the overview form's token for Create.</summary>
    private async Task<(HttpClient Client, CookieContainer Cookies, string Token, AppUser User)> SignedIn()
    {
        // The counter plus an 8-hex-digit Guid fragment gives each call a new user id, for example
        // "vc1" followed by eight hex digits.
        var user = app.CreateUser("vc" + Interlocked.Increment(ref _users) + Guid.NewGuid().ToString("N")[..8], "pwd-vc");
        var cookies = new CookieContainer();
        // Auto-redirect is off so tests can read the 302 status and the Location header. The
        // cookie container is returned so a hub connection can reuse the same sign-in cookie.
        var client = new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = false, CookieContainer = cookies }) { BaseAddress = app.BaseAddress };
        await client.PostAsync("/Home/ConfirmLogin", new FormUrlEncodedContent(new Dictionary<string, string> { ["id"] = user.ID, ["password"] = "pwd-vc" }));
        var html = await client.GetStringAsync("/App/Overview");
        // The token comes from the Overview page's form and is reused for every Create posted from
        // this client.
        var token = AppFixture.AntiforgeryToken(html);
        return (client, cookies, token, user);
    }

    /// <summary>
    /// Only the antiforgery field is sent; the tests read the result from the status code and the
    /// Location header alone.
    /// </summary>
    private static Task<HttpResponseMessage> PostCreate(HttpClient client, string token) =>
        client.PostAsync("/VideoConference/Create", new FormUrlEncodedContent(new Dictionary<string, string> { ["__RequestVerificationToken"] = token }));

    private async Task<string> NewConference()
    {
        var (client, _, token, _) = await SignedIn();
        // Location has the form /VideoConference/Index/<id>, so the last path segment is the
        // conference id. The creating client is then dropped, and the conference is joined by
        // other, mostly anonymous, connections.
        return (await PostCreate(client, token)).Headers.Location!.ToString().Split('/').Last();
    }

    private async Task<HubConnection> Connect(CookieContainer? cookies = null)
    {
        // Without cookies the hub sees an anonymous guest; with the container from SignedIn it
        // sees that signed-in user.
        var hub = new HubConnectionBuilder().WithUrl(new Uri(app.BaseAddress, "/hubs/videoconference"), o => { if (cookies != null) o.Cookies = cookies; }).Build();
        await hub.StartAsync();
        return hub;
    }

    [Fact]
    public async Task CreateNeedsSignInAndLeadsToTheConferencePage()
    {
        var (client, _, token, _) = await SignedIn();
        // After logout the client still holds a token that was valid before. The redirect to
        // /Home/Index shows that Create refuses signed-out callers.
        await client.GetAsync("/Home/Logout");
        var signedOut = await PostCreate(client, token);
        Assert.Equal(HttpStatusCode.Redirect, signedOut.StatusCode);
        Assert.EndsWith("/Home/Index", signedOut.Headers.Location!.ToString());

        (client, _, token, _) = await SignedIn();
        var created = await PostCreate(client, token);
        Assert.Equal(HttpStatusCode.Redirect, created.StatusCode);
        var location = created.Headers.Location!.ToString();
        // Ids are exactly 64 lowercase hex characters, the format the malformed-id test breaks.
        Assert.Matches("^/VideoConference/Index/[0-9a-f]{64}$", location);
        var html = await client.GetStringAsync(location);
        Assert.Contains("data-id=\"" + location.Split('/').Last() + "\"", html);
        // Takes the script URL the page actually references, query string included, and checks
        // that this exact asset is served.
        var script = Regex.Match(html, "src=\"(/js/video-conference.js[^\"]*)\"").Groups[1].Value;
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync(script)).StatusCode);
    }

    [Fact]
    public async Task UnknownIdAnswers404()
    {
        var client = app.NewClient();
        // A well-formed id (64 hex characters) that was never created.
        var unknown = new string('a', 64);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/VideoConference/Index/" + unknown)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/VideoConference/Index")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/VideoConference/Ice/" + unknown)).StatusCode);
    }

    [Fact]
    public async Task JoinRefusesMalformedIdAndEmptyGuestName()
    {
        var id = await NewConference();
        await using var guest = await Connect();
        // "../" plus the id from its fourth character keeps the length at 64 but is no longer hex.
        // The hub must answer it as an unknown conference.
        var malformed = await Assert.ThrowsAsync<HubException>(() => guest.InvokeAsync<ConferenceMember[]>("Join", "../" + id[3..], "Guest"));
        Assert.Contains("Conference not found.", malformed.Message);
        // A name made only of whitespace counts as empty.
        var empty = await Assert.ThrowsAsync<HubException>(() => guest.InvokeAsync<ConferenceMember[]>("Join", id, "  "));
        Assert.Contains("Enter a name", empty.Message);
        // Surrounding spaces are trimmed, and Join returns the room's member list, which includes
        // the caller.
        var joined = await guest.InvokeAsync<ConferenceMember[]>("Join", id, " Guest ");
        Assert.Equal("Guest", Assert.Single(joined).Name);
    }

    [Fact]
    public async Task SignedInUserAppearsUnderHisAccountName()
    {
        var (client, cookies, token, user) = await SignedIn();
        var id = (await PostCreate(client, token)).Headers.Location!.ToString().Split('/').Last();
        await using var hub = await Connect(cookies);
        // The name passed in is ignored for a signed-in connection; the account name is used
        // instead.
        var members = await hub.InvokeAsync<ConferenceMember[]>("Join", id, "Someone Else");
        Assert.Equal(user.Name, Assert.Single(members).Name);
    }

    [Fact]
    public async Task ShareScreenTakesOverAndSignalsReachOnlyRoomMembers()
    {
        var id = await NewConference();
        await using var a = await Connect();
        await using var b = await Connect();
        await using var outsider = await Connect();
        // Completion sources turn hub callbacks into awaitable results. TrySet keeps later,
        // repeated callbacks from throwing.
        var stopped = new TaskCompletionSource();
        var signal = new TaskCompletionSource<string>();
        var bSharing = new TaskCompletionSource<ConferenceMember[]>();
        a.On("StopSharing", () => stopped.TrySetResult());
        // Members is broadcast on every change, so this resolves only on the first list that shows
        // B sharing.
        b.On<ConferenceMember[]>("Members", members => { if (members.Any(m => m.Name == "B" && m.SharingScreen)) bSharing.TrySetResult(members); });
        a.On<string, string, string>("Signal", (from, kind, data) => signal.TrySetResult(from + " " + kind + " " + data));
        await a.InvokeAsync<ConferenceMember[]>("Join", id, "A");
        await b.InvokeAsync<ConferenceMember[]>("Join", id, "B");
        // The outsider joins a different conference, so it is connected to the hub but is not in
        // this room.
        await outsider.InvokeAsync<ConferenceMember[]>("Join", await NewConference(), "C");

        await b.InvokeAsync("Signal", a.ConnectionId, "offer", "sdp");
        // The receiver gets the sender's connection id, the kind and the data, in that order.
        Assert.Equal(b.ConnectionId + " offer sdp", await signal.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        // Signalling a connection outside one's own room is rejected.
        await Assert.ThrowsAsync<HubException>(() => outsider.InvokeAsync("Signal", a.ConnectionId, "offer", "sdp"));

        await a.InvokeAsync("ShareScreen", true, false);
        // B takes over while A is sharing. A must receive StopSharing, and the member list must
        // then show only B sharing, with B's camera flag set from the second argument.
        await b.InvokeAsync("ShareScreen", true, true);
        await stopped.Task.WaitAsync(TimeSpan.FromSeconds(10));
        var after = await bSharing.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(["B"], after.Where(m => m.SharingScreen).Select(m => m.Name));
        Assert.True(after.Single(m => m.Name == "B").CameraOn);
    }

    [Fact]
    public async Task LastLeaveRemovesTheConference()
    {
        var id = await NewConference();
        var client = app.NewClient();
        await using var a = await Connect();
        await using var b = await Connect();
        await a.InvokeAsync<ConferenceMember[]>("Join", id, "A");
        await b.InvokeAsync<ConferenceMember[]>("Join", id, "B");
        await a.InvokeAsync("Leave");
        // A has left but B remains, so the conference page still exists.
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/VideoConference/Index/" + id)).StatusCode);
        await b.InvokeAsync("Leave");
        // After the last member leaves, the page is gone, and rejoining from A's still-open
        // connection fails.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/VideoConference/Index/" + id)).StatusCode);
        await Assert.ThrowsAsync<HubException>(() => a.InvokeAsync<ConferenceMember[]>("Join", id, "A"));
    }

    [Fact]
    public async Task IceReturnsCredentialsBoundToTheConference()
    {
        var id = await NewConference();
        var response = await app.NewClient().GetAsync("/VideoConference/Ice/" + id);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // The response is a JSON array; element 1 is the TURN entry.
        var turn = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement[1];
        var username = turn.GetProperty("username").GetString()!;
        // The username has the form "<expiry in Unix seconds>:<conference id>".
        var expiry = DateTimeOffset.FromUnixTimeSeconds(long.Parse(username.Split(':')[0]));
        Assert.Equal(id, username.Split(':')[1]);
        // Expiry is about one hour ahead; a minute either side absorbs timing.
        Assert.InRange(expiry - DateTimeOffset.UtcNow, TimeSpan.FromMinutes(59), TimeSpan.FromMinutes(61));
        // The expected credential is the Base64 HMAC-SHA1 of the username, keyed with the
        // configured TurnSecret.
        var expected = Convert.ToBase64String(HMACSHA1.HashData(Encoding.UTF8.GetBytes(AppConfig.Instance.TurnSecret), Encoding.UTF8.GetBytes(username)));
        Assert.Equal(expected, turn.GetProperty("credential").GetString());
    }
}
