/*
 * Tests chat and voice through the SignalR hub at /hubs/communication, together with the related
 * HTTP endpoints. Each member signs in through the login form with their own cookie container, and
 * the hub connection shares those cookies so it is authenticated as that user. Hub events are
 * pushed into unbounded channels and read with a ten-second limit, so a missing event fails the
 * test instead of hanging it. Every group and user gets a fresh random id, because the fixture and
 * its database are shared.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using SkiaSharp;

namespace Dravilor.Workspace.Tests;

[Collection("app")]
public class CommunicationTests(AppFixture app)
{
    private sealed record Member(string Id, HttpClient Http, HubConnection Hub);

    /// <summary>
    /// Appends the first 10 hex digits of a new GUID to the prefix, giving ids such as "g" followed
    /// by 10 characters.
    /// </summary>
    private static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N")[..10];

    private string NewGroup()
    {
        var id = Unique("g");
        MasterDatabase.Instance.Groups.InsertOrUpdate(new AppGroup { ID = id, Name = "Group " + id });
        return id;
    }

    /// <summary>
    /// Creates a user with password "pw-" plus the id and posts the login form. Redirects are not
    /// followed, so the 302 reply shows that login worked. The cookie container is then handed to
    /// the hub so the hub sees the same session.
    /// </summary>
    private async Task<Member> SignIn(string groups)
    {
        var id = Unique("u");
        app.CreateUser(id, "pw-" + id, groups);
        var cookies = new CookieContainer();
        var http = new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = false, CookieContainer = cookies }) { BaseAddress = app.BaseAddress };
        var login = await http.PostAsync("/Home/ConfirmLogin", new FormUrlEncodedContent(new Dictionary<string, string> { ["id"] = id, ["password"] = "pw-" + id }));
        Assert.Equal(HttpStatusCode.Redirect, login.StatusCode);
        var hub = new HubConnectionBuilder().WithUrl(new Uri(app.BaseAddress, "/hubs/communication"), options => options.Cookies = cookies).Build();
        await hub.StartAsync();
        return new Member(id, http, hub);
    }

    /// <summary>
    /// Registers the handler at once. It must be called before the action that raises the event, or
    /// the event is lost; writes to the unbounded channel always succeed.
    /// </summary>
    private static ChannelReader<T> Listen<T>(HubConnection hub, string name)
    {
        var events = Channel.CreateUnbounded<T>();
        hub.On<T>(name, value => events.Writer.TryWrite(value));
        return events.Reader;
    }

    /// <summary>
    /// Waits for the next queued event and throws a TimeoutException after 10 seconds.
    /// </summary>
    private static async Task<T> Next<T>(ChannelReader<T> events) => await events.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(10));

    /// <summary>
    /// Presence updates arrive for every watched channel, so events for other channels are skipped
    /// until one for the wanted channel arrives.
    /// </summary>
    private static async Task<int> NextCount(ChannelReader<(string Channel, int Count)> events, string channel)
    {
        while (true)
        {
            var value = await Next(events);
            if (value.Channel == channel) return value.Count;
        }
    }

    /// <summary>
    /// Entering a channel returns its state; this collects the rendered html of each stored
    /// message.
    /// </summary>
    private static async Task<string[]> Bodies(HubConnection hub, string channel)
    {
        var state = await hub.InvokeAsync<JsonElement>("Enter", channel);
        return state.GetProperty("messages").EnumerateArray().Select(message => message.GetProperty("html").GetString()!).ToArray();
    }

    [Fact]
    public async Task EnterAndSendReachAnotherMember()
    {
        var group = NewGroup();
        var channel = "group:" + group;
        // Alice is in users and the new group; Bob is only in the new group.
        var alice = await SignIn("users," + group);
        var bob = await SignIn(group);
        var received = Listen<ChatMessageView>(bob.Hub, "Message");
        await alice.Hub.InvokeAsync<JsonElement>("Enter", channel);
        await bob.Hub.InvokeAsync<JsonElement>("Enter", channel);

        // Markdown is rendered while raw HTML is escaped, giving the html checked below with its
        // trailing newline.
        await alice.Hub.InvokeAsync("Send", "Hello **team** <script>x</script>");

        var message = await Next(received);
        Assert.Equal((channel, alice.Id, alice.Id + " Name", false), (message.Channel, message.UserId, message.Name, message.HasImage));
        Assert.Equal("<p>Hello <strong>team</strong> &lt;script&gt;x&lt;/script&gt;</p>\n", message.Html);
        Assert.Equal(DateTimeKind.Utc, message.Created.Kind);
        Assert.Equal([message.Html], await Bodies(bob.Hub, channel));
    }

    [Fact]
    public async Task SendRefusesEmptyMessagesAndConnectionsOutsideAChannel()
    {
        var member = await SignIn("users");
        // Send is refused until the connection has entered a channel.
        var outside = await Assert.ThrowsAsync<HubException>(() => member.Hub.InvokeAsync("Send", "hello"));
        Assert.Contains("Join a channel first.", outside.Message);
        await member.Hub.InvokeAsync<JsonElement>("Enter", "group:users");
        // A whitespace-only body and one of 4001 characters are both refused, so 4000 characters
        // is the largest accepted.
        foreach (var body in new[] { "  \n ", new string('x', 4001) })
        {
            var error = await Assert.ThrowsAsync<HubException>(() => member.Hub.InvokeAsync("Send", body));
            Assert.Contains("Enter a message (maximum 4000 characters).", error.Message);
        }
    }

    [Fact]
    public async Task UserOutsideAGroupCannotEnterItsChannel()
    {
        var group = NewGroup();
        // The user claims membership of "ghost"+group, which was never stored as a group. Entry is
        // refused to the real group the user is not in, to that missing group, and to a bare id
        // without the "group:" prefix.
        var outsider = await SignIn("users,ghost" + group);
        foreach (var channel in new[] { "group:" + group, "group:ghost" + group, group })
        {
            var error = await Assert.ThrowsAsync<HubException>(() => outsider.Hub.InvokeAsync<JsonElement>("Enter", channel));
            Assert.Contains("Channel access denied.", error.Message);
        }
        Assert.Equal(HttpStatusCode.Forbidden, (await outsider.Http.GetAsync("/Communication/Index/group:" + group)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await outsider.Http.GetAsync("/Communication/Index")).StatusCode);
    }

    [Fact]
    public async Task RetentionKeepsChatMessageLimitMessages()
    {
        var channel = "group:" + NewGroup();
        // channel[6..] drops the six characters of "group:" and leaves the group id.
        var member = await SignIn(channel[6..]);
        await member.Hub.InvokeAsync<JsonElement>("Enter", channel);
        var limit = AppConfig.Instance.ChatMessageLimit;
        try
        {
            // The limit is set on the shared config and restored in finally, so other tests keep
            // the old value. After five sends with a limit of 3, only m3 to m5 remain, and the
            // database count of 3 shows that the older messages were deleted, not just hidden.
            AppConfig.Instance.ChatMessageLimit = 3;
            for (var i = 1; i <= 5; i++)
                await member.Hub.InvokeAsync("Send", "m" + i);
            Assert.Equal(["<p>m3</p>\n", "<p>m4</p>\n", "<p>m5</p>\n"], await Bodies(member.Hub, channel));
            Assert.Equal(3, MasterDatabase.Instance.ChatMessages.Where("Channel", DBCore.DatabaseQueryCondition.Equal, channel).Count);
        }
        finally
        {
            AppConfig.Instance.ChatMessageLimit = limit;
        }
    }

    [Fact]
    public async Task ImageMessageStoresAResizedJpegServedByImage()
    {
        var group = NewGroup();
        var channel = "group:" + group;
        var sender = await SignIn(group);
        var viewer = await SignIn(group);
        var received = Listen<ChatMessageView>(viewer.Hub, "Message");
        await viewer.Hub.InvokeAsync<JsonElement>("Enter", channel);

        // The channel page provides the antiforgery token for the multipart post and shows the
        // channel in its data-channel attribute.
        var page = await sender.Http.GetStringAsync("/Communication/Index/" + channel);
        Assert.Contains("data-channel=\"" + channel + "\"", page);
        Assert.Contains("/js/communication.js", page);
        var token = AppFixture.AntiforgeryToken(page);

        // Posts channel, body, an optional token and the bytes as picture.png with an image/png
        // type, whatever the bytes really are.
        Task<HttpResponseMessage> Post(byte[] image, string? withToken)
        {
            var form = new MultipartFormDataContent { { new StringContent(channel), "channel" }, { new StringContent("look"), "body" } };
            if (withToken != null) form.Add(new StringContent(withToken), "__RequestVerificationToken");
            var file = new ByteArrayContent(image);
            file.Headers.ContentType = new MediaTypeHeaderValue("image/png");
            form.Add(file, "image", "picture.png");
            return sender.Http.PostAsync("/Communication/ImageMessage", form);
        }

        using var bitmap = new SKBitmap(1600, 900);
        bitmap.Erase(SKColors.Orange);
        var png = SKImage.FromBitmap(bitmap).Encode(SKEncodedImageFormat.Png, 100).ToArray();

        // Without the token the post is refused with 400. Bytes that do not decode as an image get
        // 400 with the shown text.
        Assert.Equal(HttpStatusCode.BadRequest, (await Post(png, null)).StatusCode);
        var invalid = await Post(Encoding.UTF8.GetBytes("not an image"), token);
        Assert.Equal(HttpStatusCode.BadRequest, invalid.StatusCode);
        Assert.Equal("Invalid image, dimensions or processed image size.", await invalid.Content.ReadAsStringAsync());

        Assert.Equal(HttpStatusCode.OK, (await Post(png, token)).StatusCode);
        var message = await Next(received);
        Assert.True(message.HasImage);
        Assert.Equal("<p>look</p>\n", message.Html);

        var response = await viewer.Http.GetAsync($"/Communication/Image?channel={channel}&id={message.Id}");
        Assert.Equal("image/jpeg", response.Content.Headers.ContentType!.MediaType);
        using var stored = SKBitmap.Decode(await response.Content.ReadAsByteArrayAsync());
        // The 1600×900 PNG comes back as a JPEG of 1200×675, scaled by 0.75 with its aspect ratio
        // kept.
        Assert.Equal((1200, 675), (stored.Width, stored.Height));

        // The right id under the wrong channel gives 404, and a user outside the group gets 403
        // for the right pair.
        Assert.Equal(HttpStatusCode.NotFound, (await viewer.Http.GetAsync($"/Communication/Image?channel=global&id={message.Id}")).StatusCode);
        var outsider = await SignIn("users");
        Assert.Equal(HttpStatusCode.Forbidden, (await outsider.Http.GetAsync($"/Communication/Image?channel={channel}&id={message.Id}")).StatusCode);
    }

    [Fact]
    public async Task JoinAndLeaveVoiceBroadcastMembersAndPresenceCounts()
    {
        var group = NewGroup();
        var channel = "group:" + group;
        var watcher = await SignIn(group);
        var counts = Channel.CreateUnbounded<(string Channel, int Count)>();
        watcher.Hub.On<string, int>("VoicePresence", (name, count) => counts.Writer.TryWrite((name, count)));
        // The first answer maps each channel the watcher may see to its voice count. The new group
        // starts at 0 and global is present. group:users is absent because this watcher is only in
        // the new group.
        var initial = await watcher.Hub.InvokeAsync<Dictionary<string, int>>("WatchVoicePresence");
        Assert.Equal(0, initial[channel]);
        Assert.True(initial.ContainsKey("global"));
        Assert.False(initial.ContainsKey("group:users"));

        var alice = await SignIn(group);
        var bob = await SignIn(group);
        var seen = Listen<VoiceMember[]>(bob.Hub, "VoiceMembers");
        await alice.Hub.InvokeAsync<JsonElement>("Enter", channel);
        await bob.Hub.InvokeAsync<JsonElement>("Enter", channel);

        // Alice's join sends Bob a list with her alone, not speaking, and raises the count to 1.
        // Her repeated join must not add her twice, since the next list after Bob joins has two
        // entries.
        await alice.Hub.InvokeAsync("JoinVoice");
        Assert.Equal([new VoiceMember(alice.Hub.ConnectionId!, alice.Id, alice.Id + " Name", false)], await Next(seen));
        Assert.Equal(1, await NextCount(counts.Reader, channel));
        await alice.Hub.InvokeAsync("JoinVoice");

        await bob.Hub.InvokeAsync("JoinVoice");
        Assert.Equal(2, (await Next(seen)).Length);
        Assert.Equal(2, await NextCount(counts.Reader, channel));
        // Entering again returns the current voice members, now both.
        var voice = (await alice.Hub.InvokeAsync<JsonElement>("Enter", channel)).GetProperty("voice");
        Assert.Equal(2, voice.GetArrayLength());

        // Speaking is broadcast as a new member list with Alice's flag set.
        await alice.Hub.InvokeAsync("Speaking", true);
        Assert.True((await Next(seen)).Single(member => member.UserId == alice.Id).Speaking);

        // After Alice leaves, the list holds only Bob and the count drops to 1; Speaking is then
        // refused for her.
        await alice.Hub.InvokeAsync("LeaveVoice");
        Assert.Equal([bob.Id], (await Next(seen)).Select(member => member.UserId));
        Assert.Equal(1, await NextCount(counts.Reader, channel));
        var error = await Assert.ThrowsAsync<HubException>(() => alice.Hub.InvokeAsync("Speaking", true));
        Assert.Contains("Join voice first.", error.Message);

        // Entering another channel takes Bob out of voice here, and so does closing his hub
        // connection. Each step shows up as a presence count.
        await bob.Hub.InvokeAsync<JsonElement>("Enter", "global");
        Assert.Equal(0, await NextCount(counts.Reader, channel));
        await bob.Hub.InvokeAsync<JsonElement>("Enter", channel);
        await bob.Hub.InvokeAsync("JoinVoice");
        Assert.Equal(1, await NextCount(counts.Reader, channel));
        await bob.Hub.StopAsync();
        Assert.Equal(0, await NextCount(counts.Reader, channel));
    }

    [Fact]
    public async Task SignalIsRelayedOnlyBetweenVoiceMembers()
    {
        // A signal is refused while either side is outside voice. Once both have joined, an
        // unknown kind such as "bye" is still refused, and an "offer" reaches Bob tagged with
        // Alice's connection id.
        var channel = "group:" + NewGroup();
        var alice = await SignIn(channel[6..]);
        var bob = await SignIn(channel[6..]);
        var signals = Channel.CreateUnbounded<(string From, string Kind, string Data)>();
        bob.Hub.On<string, string, string>("Signal", (from, kind, data) => signals.Writer.TryWrite((from, kind, data)));
        await alice.Hub.InvokeAsync<JsonElement>("Enter", channel);
        await bob.Hub.InvokeAsync<JsonElement>("Enter", channel);
        await alice.Hub.InvokeAsync("JoinVoice");

        await Assert.ThrowsAsync<HubException>(() => alice.Hub.InvokeAsync("Signal", bob.Hub.ConnectionId, "offer", "sdp"));
        await Assert.ThrowsAsync<HubException>(() => bob.Hub.InvokeAsync("Signal", alice.Hub.ConnectionId, "offer", "sdp"));

        await bob.Hub.InvokeAsync("JoinVoice");
        var error = await Assert.ThrowsAsync<HubException>(() => alice.Hub.InvokeAsync("Signal", bob.Hub.ConnectionId, "bye", "sdp"));
        Assert.Contains("Invalid voice signal.", error.Message);
        await alice.Hub.InvokeAsync("Signal", bob.Hub.ConnectionId, "offer", "sdp");
        Assert.Equal((alice.Hub.ConnectionId!, "offer", "sdp"), await Next(signals.Reader));
    }

    [Fact]
    public async Task IceReturnsCredentialsThatVerifyAgainstTheTurnSecret()
    {
        // The reply must not be cached. The first entry is the STUN server; the second is TURN
        // over udp and tcp. The TURN username is "expiry:userId", with the expiry in Unix seconds
        // about an hour ahead, and the credential is the Base64 HMAC-SHA1 of that username keyed
        // with TurnSecret.
        var member = await SignIn("users");
        var response = await member.Http.GetAsync("/Communication/Ice");
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.True(response.Headers.CacheControl!.NoStore);
        var servers = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
        Assert.Equal("stun:localhost:3478", servers[0].GetProperty("urls").GetString());
        var turn = servers[1];
        Assert.Equal(["turn:localhost:3478?transport=udp", "turn:localhost:3478?transport=tcp"], turn.GetProperty("urls").EnumerateArray().Select(url => url.GetString()));
        var username = turn.GetProperty("username").GetString()!;
        var parts = username.Split(':');
        Assert.Equal(member.Id, parts[1]);
        Assert.InRange(long.Parse(parts[0]) - DateTimeOffset.UtcNow.ToUnixTimeSeconds(), 3590, 3600);
        var expected = Convert.ToBase64String(HMACSHA1.HashData(Encoding.UTF8.GetBytes(AppConfig.Instance.TurnSecret), Encoding.UTF8.GetBytes(username)));
        Assert.Equal(expected, turn.GetProperty("credential").GetString());
    }
}
