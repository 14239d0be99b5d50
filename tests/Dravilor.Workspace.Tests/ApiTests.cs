/*
 * Drives the JSON API through ApiClient against the running fixture, while workspaces and users
 * are created straight in MasterDatabase and files are checked on disk. Covers every file call,
 * refusal of wrong logins and of expired or altered tokens, access limited by groups or by a
 * workspace's own user list, and the emailed second factor. Ids are prefixed "api_" because the
 * fixture's database is shared with other tests.
 */
using Dravilor.Workspace.Api;

namespace Dravilor.Workspace.Tests;

[Collection("app")]
public class ApiTests
{
    private readonly AppFixture _app;

    public ApiTests(AppFixture app) => _app = app;

    /// <summary>
    /// Stores the workspace with the comma-separated groups and an optional comma-separated user
    /// list, then creates its root directory so that file calls have somewhere to work.
    /// </summary>
    private static AppWorkspace CreateWorkspace(string id, string groups, string users = "")
    {
        var workspace = new AppWorkspace { ID = id, Name = id + " Name", Users = users };
        workspace.SetGroups(groups.Split(','));
        MasterDatabase.Instance.Workspaces.InsertOrUpdate(workspace);
        workspace.CreateDirectory(string.Empty);
        return workspace;
    }

    /// <summary>
    /// Login answers "OK" only when no second factor is needed; the other tests show null for a
    /// refused login and a nonce when a mailed code is required.
    /// </summary>
    private async Task<ApiClient> SignIn(string user, string password)
    {
        var client = new ApiClient(_app.BaseAddress.ToString());
        Assert.Equal("OK", await client.Login(user, password));
        return client;
    }

    [Fact]
    public async Task EveryFileCallWorksThroughTheClient()
    {
        _app.CreateUser("api_files", "pw-files", "api_files_grp");
        var ws = CreateWorkspace("api_files_ws", "api_files_grp");
        var client = await SignIn("api_files", "pw-files");

        Assert.True(await client.CheckAuth());
        var list = await client.GetWorkspaces();
        var info = Assert.Single(list!.Workspaces);
        Assert.Equal(("api_files_ws", "api_files_ws Name"), (info.ID, info.Name));
        Assert.Equal(["api_files_grp"], info.Groups);

        Assert.True(await client.CreateDirectory(ws.ID, "docs"));
        Assert.True(Directory.Exists(ws.GetFullPath("docs")));

        // Upload progress is reported after each chunk. With 200000 bytes the callbacks give
        // 81920, 163840 and 200000, so chunks are 81920 bytes and the last one is 36160.
        var data = new byte[200000];
        Random.Shared.NextBytes(data);
        var progress = new List<long>();
        Assert.True(await client.UploadFile(ws.ID, "docs/a.bin", new MemoryStream(data), (sent, total) => { Assert.Equal(data.Length, total); progress.Add(sent); }));
        Assert.Equal([81920L, 163840L, 200000L], progress);
        Assert.Equal(data, File.ReadAllBytes(ws.GetFullPath("docs/a.bin")));

        var dir = await client.GetDirectoryContent(ws.ID, "docs");
        Assert.Equal("docs", dir!.Directory);
        var file = Assert.Single(dir.Files);
        Assert.Equal(("a.bin", 200000L), (file.Name, file.Size));
        // ModifiedUtc carries the file's UTC last-write time as ticks, not as a formatted date.
        Assert.Equal(File.GetLastWriteTimeUtc(ws.GetFullPath("docs/a.bin")).Ticks, file.ModifiedUtc);
        Assert.Equal(["docs"], (await client.GetDirectoryContent(ws.ID, ""))!.Directories.Select(d => d.Name));

        var download = new MemoryStream();
        Assert.True(await client.GetFileContent(ws.ID, "docs/a.bin", download));
        Assert.Equal(data, download.ToArray());

        // A copy followed by a move leaves a.bin and c.bin, with b.bin gone; the listing comes
        // back in that order.
        Assert.True(await client.CopyFile(ws.ID, "docs/a.bin", "docs/b.bin"));
        Assert.True(await client.MoveFile(ws.ID, "docs/b.bin", "docs/c.bin"));
        Assert.Equal(["a.bin", "c.bin"], (await client.GetDirectoryContent(ws.ID, "docs"))!.Files.Select(f => f.Name));

        // After the directory move the copy is gone, and the moved tree still holds c.bin with the
        // uploaded bytes.
        Assert.True(await client.CopyDirectory(ws.ID, "docs", "copy"));
        Assert.True(await client.MoveDirectory(ws.ID, "copy", "moved"));
        Assert.Equal(data, File.ReadAllBytes(ws.GetFullPath("moved/c.bin")));
        Assert.False(Directory.Exists(ws.GetFullPath("copy")));

        Assert.True(await client.DeleteFile(ws.ID, "docs/a.bin"));
        Assert.False(File.Exists(ws.GetFullPath("docs/a.bin")));
        Assert.True(await client.DeleteDirectory(ws.ID, "moved"));
        Assert.Equal(["docs"], (await client.GetDirectoryContent(ws.ID, ""))!.Directories.Select(d => d.Name));
    }

    [Fact]
    public async Task LoginAndTokensAreRefusedWhenWrong()
    {
        _app.CreateUser("api_refused", "pw-right");
        var client = new ApiClient(_app.BaseAddress.ToString());
        // A wrong password and an unknown user both give null, and the client's token stays empty.
        Assert.Null(await client.Login("api_refused", "pw-wrong"));
        Assert.Null(await client.Login("api_nobody", "pw-right"));
        Assert.Equal("", client.Token);

        // The token is signed but expired a minute ago, so CheckAuth fails and GetWorkspaces
        // returns null instead of a list.
        var expired = new LoginToken();
        expired.SetContent(new LoginTokenContent { UserID = "api_refused", UserGroups = "users", ExpirationDate = DateTime.Now.AddMinutes(-1) });
        expired.Sign();
        client.SetToken(expired.ToTokenString());
        Assert.False(await client.CheckAuth());
        Assert.Null(await client.GetWorkspaces());

        var valid = await SignIn("api_refused", "pw-right");
        // The content of a valid token is swapped for an admin claim while its old signature is
        // kept. The server must refuse it.
        var forged = LoginToken.FromTokenString(valid.Token);
        forged.SetContent(new LoginTokenContent { UserID = "admin", UserGroups = "admins", ExpirationDate = DateTime.Now.AddDays(1) });
        client.SetToken(forged.ToTokenString());
        Assert.False(await client.CheckAuth());
    }

    [Fact]
    public async Task WorkspacesOutsideTheUsersGroupsAreRefused()
    {
        // The user belongs only to api_out_grp. One workspace belongs to another group; a second
        // belongs to the same other group but names the user in its Users list.
        _app.CreateUser("api_outsider", "pw-out", "api_out_grp");
        var foreign = CreateWorkspace("api_foreign_ws", "api_other_grp");
        File.WriteAllText(foreign.GetFullPath("secret.txt"), "secret");
        CreateWorkspace("api_named_ws", "api_other_grp", "someone,api_outsider");
        var client = await SignIn("api_outsider", "pw-out");

        // Only the workspace that names the user is listed and readable.
        Assert.Equal(["api_named_ws"], (await client.GetWorkspaces())!.Workspaces.Select(w => w.ID));
        Assert.NotNull(await client.GetDirectoryContent("api_named_ws", ""));

        // Read, download, upload and delete on the foreign workspace all fail, and the files on
        // disk stay exactly as they were.
        Assert.Null(await client.GetDirectoryContent(foreign.ID, ""));
        Assert.False(await client.GetFileContent(foreign.ID, "secret.txt", new MemoryStream()));
        Assert.False(await client.UploadFile(foreign.ID, "x.txt", new MemoryStream([1])));
        Assert.False(await client.DeleteFile(foreign.ID, "secret.txt"));
        Assert.True(File.Exists(foreign.GetFullPath("secret.txt")));
        Assert.False(File.Exists(foreign.GetFullPath("x.txt")));
    }

    [Fact]
    public async Task TwoFactorLoginNeedsTheMailedCode()
    {
        // MailServer captures the mails sent during the test and is disposed when the test ends.
        using var mail = new MailServer();
        _app.CreateUser("api_2fa", "pw-2fa", "users", "api_2fa@example.test");
        var client = new ApiClient(_app.BaseAddress.ToString());

        // With an email on file, Login returns a nonce instead of "OK" and does not set a token.
        var nonce = await client.Login("api_2fa", "pw-2fa");
        Assert.False(string.IsNullOrEmpty(nonce) || nonce == "OK");
        Assert.Equal("", client.Token);
        var code = mail.WaitForCode("api_2fa@example.test");

        // A wrong code spoils the nonce: the correct code fails afterwards with the same nonce,
        // and no session is opened.
        Assert.False(await client.Login2FA(nonce!, "000000"));
        Assert.False(await client.Login2FA(nonce!, code));
        Assert.False(await client.CheckAuth());

        // The second login mails a new code. WaitForCode is also given the old code, and the code
        // it returns is used with the new nonce.
        nonce = await client.Login("api_2fa", "pw-2fa");
        code = mail.WaitForCode("api_2fa@example.test", code);
        // The code only works with its own nonce, and a nonce that has been used once is refused
        // the second time.
        Assert.False(await client.Login2FA("no-such-nonce", code));
        Assert.True(await client.Login2FA(nonce!, code));
        Assert.True(await client.CheckAuth());
        Assert.False(await client.Login2FA(nonce!, code));
    }
}
