/*
 * Exercises sign-in and the account pages over HTTP against the shared app fixture. The tests
 * cover the password login, the two-factor flow using codes read from a MailServer instance, a
 * bare token cookie, and group-filtered overview pages. They also cover account edits, avatar
 * upload and sharing removal. Forms are posted as plain key-value pairs. Values such as
 * anti-forgery tokens and hidden fields are scraped from the returned HTML with regular
 * expressions.
 */
using System.Net;
using System.Text.RegularExpressions;
using SkiaSharp;

namespace Dravilor.Workspace.Tests;

[Collection("app")]
public class SignInTests(AppFixture app)
{
    /// <summary>
    /// Each tuple becomes one form field, so the (field, value) pair returned by FormToken can be
    /// passed straight in beside other fields.
    /// </summary>
    private static FormUrlEncodedContent Form(params (string Key, string Value)[] fields) =>
        new(fields.Select(f => KeyValuePair.Create(f.Key, f.Value)));

    private static string Field(string html, string name) =>
        Regex.Match(html, $"name=\"{name}\"[^>]*value=\"([^\"]*)\"").Groups[1].Value;

    [Fact]
    public async Task SignInWithPasswordAndLogout()
    {
        app.CreateUser("signin_plain", "pw1");
        var client = app.NewClient();
        Assert.Contains("action=\"/Home/ConfirmLogin\"", await client.GetStringAsync("/Home/Login"));

        var wrong = await client.PostAsync("/Home/ConfirmLogin", Form(("id", "signin_plain"), ("password", "nope")));
        // A failed login redirects back to the login page instead of returning an error status.
        Assert.Equal("/Home/Login", wrong.Headers.Location!.ToString());

        // The upper-case ID still signs in, so user IDs are matched without regard to case.
        var right = await client.PostAsync("/Home/ConfirmLogin", Form(("id", "SIGNIN_Plain"), ("password", "pw1")));
        Assert.Equal("/App/Overview", right.Headers.Location!.ToString());
        Assert.Contains("signin_plain Name", await client.GetStringAsync("/App/Overview"));

        Assert.Equal("/Home/Login", (await client.GetAsync("/Home/Logout")).Headers.Location!.ToString());
        // After logout, the overview sends anonymous visitors to /Home/Index.
        Assert.Equal("/Home/Index", (await client.GetAsync("/App/Overview")).Headers.Location!.ToString());
    }

    [Fact]
    public async Task TwoFactorSignInWithTheMailedCode()
    {
        app.CreateUser("signin_2fa", "pw2", email: "signin_2fa@example.com");
        app.CreateUser("signin_nomail", "pw3");
        // Creating the server turns two-factor on and routes mail to it until disposal at the end
        // of the test.
        using var mail = new MailServer();

        // A user without an e-mail address still signs in through the fixture helper while
        // two-factor is on.
        await app.SignIn("signin_nomail", "pw3");

        var client = app.NewClient();
        // With two-factor on, a correct password yields a 200 code-entry page instead of a
        // redirect. The helper returns that page, its hidden secret, and the newest mailed code
        // that differs from previousCode. Passing the previous code makes each call wait for the
        // fresh mail.
        async Task<(string Html, string Secret, string Code)> ConfirmLogin(string? previousCode = null)
        {
            var page = await client.PostAsync("/Home/ConfirmLogin", Form(("id", "signin_2fa"), ("password", "pw2")));
            Assert.Equal(HttpStatusCode.OK, page.StatusCode);
            var html = await page.Content.ReadAsStringAsync();
            return (html, Field(html, "secret"), mail.WaitForCode("signin_2fa@example.com", previousCode));
        }
        var (html, secret, code) = await ConfirmLogin();
        Assert.Contains("action=\"/Home/CompleteLogin\"", html);

        // Chooses a six-digit value that is certain to differ from the real code.
        var wrongCode = code == "111111" ? "222222" : "111111";
        var wrong = await client.PostAsync("/Home/CompleteLogin", Form(("id", "signin_2fa"), ("secret", secret), ("code", wrongCode)));
        Assert.Equal("/Home/Login", wrong.Headers.Location!.ToString());
        // After one wrong attempt, even the correct code no longer completes this login.
        var usedCode = await client.PostAsync("/Home/CompleteLogin", Form(("id", "signin_2fa"), ("secret", secret), ("code", code)));
        Assert.Equal("/Home/Login", usedCode.Headers.Location!.ToString());

        (_, secret, code) = await ConfirmLogin(code);
        // A wrong secret is refused even with the current code.
        var otherSecret = await client.PostAsync("/Home/CompleteLogin", Form(("id", "signin_2fa"), ("secret", "x"), ("code", code)));
        Assert.Equal("/Home/Login", otherSecret.Headers.Location!.ToString());
        (html, secret, code) = await ConfirmLogin(code);

        // The id is taken from the page's hidden field, as a browser would post it back.
        var done = await client.PostAsync("/Home/CompleteLogin", Form(("id", Field(html, "id")), ("secret", secret), ("code", code)));
        Assert.Equal("/App/Overview", done.Headers.Location!.ToString());
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/App/Overview")).StatusCode);
    }

    [Fact]
    public async Task TheTokenCookieAloneSignsInUntilTheUserIsDeleted()
    {
        app.CreateUser("signin_cookie", "pw4");
        var response = await app.NewClient().PostAsync("/Home/ConfirmLogin", Form(("id", "signin_cookie"), ("password", "pw4")));
        // Keeps only the name=value part of the session token cookie so it can be replayed by
        // hand.
        var token = response.Headers.GetValues("Set-Cookie").Select(c => c.Split(';')[0]).Single(c => c.StartsWith(SessionManagement.TOKEN_NAME + "="));

        async Task<HttpResponseMessage> NewSession()
        {
            // Disabling the cookie container and auto-redirects means each request carries only
            // the replayed token and any redirect stays visible.
            using var client = new HttpClient(new SocketsHttpHandler { UseCookies = false, AllowAutoRedirect = false }) { BaseAddress = app.BaseAddress };
            client.DefaultRequestHeaders.Add("Cookie", token);
            return await client.GetAsync("/App/Overview");
        }

        var signedIn = await NewSession();
        Assert.Equal(HttpStatusCode.OK, signedIn.StatusCode);
        Assert.Contains("signin_cookie Name", await signedIn.Content.ReadAsStringAsync());

        // Once the user record is gone, the same token only redirects.
        MasterDatabase.Instance.Users.Delete("signin_cookie");
        Assert.Equal(HttpStatusCode.Redirect, (await NewSession()).StatusCode);
    }

    [Fact]
    public async Task OverviewListsOnlyWorkspacesAndChannelsOfTheUsersGroups()
    {
        MasterDatabase.Instance.Groups.InsertOrUpdate(new AppGroup { ID = "signin_ga", Name = "Signin GA" });
        MasterDatabase.Instance.Groups.InsertOrUpdate(new AppGroup { ID = "signin_gb", Name = "Signin GB" });
        MasterDatabase.Instance.Workspaces.InsertOrUpdate(new AppWorkspace { ID = "signin_wa", Name = "Signin WA", Groups = "signin_ga" });
        MasterDatabase.Instance.Workspaces.InsertOrUpdate(new AppWorkspace { ID = "signin_wb", Name = "Signin WB", Groups = "signin_gb" });
        // The user belongs to "users" and signin_ga only, so nothing tied to signin_gb may appear.
        app.CreateUser("signin_member", "pw5", "users,signin_ga");
        var client = await app.SignIn("signin_member", "pw5");

        var html = await client.GetStringAsync("/App/Overview");
        Assert.Contains("/Workspace/Select/signin_wa", html);
        Assert.DoesNotContain("signin_wb", html);
        Assert.Contains("/Communication/Index/global", html);
        // The colon in the channel ID may appear URL-encoded as %3A.
        Assert.Matches("/Communication/Index/group(:|%3A)signin_ga", html);
        Assert.Contains("data-voice-channel=\"group:signin_ga\"", html);
        Assert.DoesNotContain("signin_gb", html);
        Assert.Contains("action=\"/VideoConference/Create\"", html);

        var workspaces = await client.GetStringAsync("/App/Workspaces");
        Assert.Contains("/Workspace/Select/signin_wa", workspaces);
        Assert.DoesNotContain("signin_wb", workspaces);
    }

    [Fact]
    public async Task AccountSavesNameAndChangesThePasswordOnlyWhenBothMatch()
    {
        app.CreateUser("signin_account", "old");
        var client = await app.SignIn("signin_account", "old");
        Assert.Contains("value=\"signin_account Name\"", await client.GetStringAsync("/App/Account"));
        var token = await AppFixture.FormToken(client, "/App/Account");
        // Posting without the anti-forgery token is rejected with 400 and nothing is saved.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync("/App/SaveAccount", Form(("name", "Ada Lovelace"), ("email", ""), ("password", "new"), ("password2", "new")))).StatusCode);

        // With mismatched passwords, the name and e-mail are still saved but the hash stays
        // SHA-512 of "old".
        await client.PostAsync("/App/SaveAccount", Form(token, ("name", "Ada Lovelace"), ("email", "ada@example.com"), ("password", "new1"), ("password2", "new2")));
        var user = MasterDatabase.Instance.Users.Find("signin_account")!;
        Assert.Equal(("Ada Lovelace", "ada@example.com", SessionManagement.ToSha512("old")), (user.Name, user.EMail, user.PwdHash));
        // The avatar placeholder shows the initials of the saved two-word name.
        Assert.Contains(">AL</span>", await client.GetStringAsync("/App/Account"));

        await client.PostAsync("/App/SaveAccount", Form(token, ("name", "Ada Lovelace"), ("email", ""), ("password", "new"), ("password2", "new")));
        // Matching passwords replace the hash, so signing in with "new" must succeed.
        await app.SignIn("signin_account", "new");
    }

    [Fact]
    public async Task AvatarUploadGivesA256SquarePng()
    {
        app.CreateUser("signin_avatar", "pw6");
        var client = await app.SignIn("signin_avatar", "pw6");
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/App/Avatar/signin_avatar")).StatusCode);
        var token = Field(await client.GetStringAsync("/App/Account"), "__RequestVerificationToken");

        // A 300×200 source shows that the stored avatar is resized to 256×256 whatever the input
        // size.
        using var bitmap = new SKBitmap(300, 200);
        using (var canvas = new SKCanvas(bitmap)) canvas.Clear(SKColors.Teal);
        using var png = SKImage.FromBitmap(bitmap).Encode(SKEncodedImageFormat.Png, 100);
        MultipartFormDataContent Upload(byte[] bytes) => new() { { new ByteArrayContent(bytes), "image", "a.png" }, { new StringContent(token), "__RequestVerificationToken" } };

        // Bytes that are not an image are refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync("/App/UploadAvatar", Upload("not an image"u8.ToArray()))).StatusCode);
        Assert.Equal("/App/Account", (await client.PostAsync("/App/UploadAvatar", Upload(png.ToArray()))).Headers.Location!.ToString());

        var avatar = await client.GetAsync("/App/Avatar/signin_avatar");
        Assert.Equal("image/png", avatar.Content.Headers.ContentType!.MediaType);
        using var codec = SKCodec.Create(new MemoryStream(await avatar.Content.ReadAsByteArrayAsync()));
        Assert.Equal((SKEncodedImageFormat.Png, 256, 256), (codec.EncodedFormat, codec.Info.Width, codec.Info.Height));
        // The account page links the avatar with a v query value appended.
        Assert.Contains("src=\"/App/Avatar/signin_avatar?v=", await client.GetStringAsync("/App/Account"));
    }

    [Fact]
    public async Task UserSeesAndDeletesOnlyHisOwnSharings()
    {
        app.CreateUser("signin_sharer", "pw7");
        var own = new AppSharedFile { UserID = "signin_sharer", WorkspaceID = "w", FileName = "own.txt" };
        var other = new AppSharedFile { UserID = "signin_other", WorkspaceID = "w", FileName = "other.txt" };
        MasterDatabase.Instance.SharedFiles.Insert(own);
        MasterDatabase.Instance.SharedFiles.Insert(other);
        var client = await app.SignIn("signin_sharer", "pw7");

        var html = await client.GetStringAsync("/App/Sharings");
        Assert.Contains("/Share/File/" + own.ID, html);
        Assert.Contains("/App/DeleteSharing/" + own.ID, html);
        Assert.DoesNotContain(other.ID, html);

        var token = await AppFixture.FormToken(client, "/App/Sharings");
        // A POST against another user's sharing leaves it in place.
        await client.PostAsync("/App/DeleteSharing/" + other.ID, Form(token));
        Assert.NotNull(MasterDatabase.Instance.SharedFiles.Find(other.ID));
        // A GET request does not delete, even for the user's own sharing; only the POST with a
        // token removes it.
        await client.GetAsync("/App/DeleteSharing/" + own.ID);
        Assert.NotNull(MasterDatabase.Instance.SharedFiles.Find(own.ID));
        await client.PostAsync("/App/DeleteSharing/" + own.ID, Form(token));
        Assert.Null(MasterDatabase.Instance.SharedFiles.Find(own.ID));
    }
}
