/*
 * Tests the backup endpoints, which are driven entirely by query strings. A GET to Login with
 * user, password and the configured API key returns a JSON token, and FileList, Download and
 * Logout all take that token. Listed and downloaded paths are relative to the data folder. Paths
 * that lead outside it, including a sibling folder whose name starts the same way, must be
 * refused.
 */
using System.Net;
using System.Text.Json;

namespace Dravilor.Workspace.Tests;

[Collection("app")]
public class BackupTests
{
    private readonly AppFixture _app;

    public BackupTests(AppFixture app) => _app = app;

    /// <summary>
    /// The password and key are URL-escaped; the user id is inserted as it is.
    /// </summary>
    private Task<HttpResponseMessage> Login(HttpClient http, string usr, string pwd, string key) =>
        http.GetAsync($"/Backup/Login?usr={usr}&pwd={Uri.EscapeDataString(pwd)}&key={Uri.EscapeDataString(key)}");

    [Fact]
    public async Task AdminListsDownloadsAndLogsOut()
    {
        _app.CreateUser("bk_admin", "pw-bk", "admins");
        var http = _app.NewClient();
        var login = await Login(http, "bk_admin", "pw-bk", AppConfig.Instance.ApiKey);
        Assert.Equal(HttpStatusCode.OK, login.StatusCode);
        var token = JsonDocument.Parse(await login.Content.ReadAsStringAsync()).RootElement.GetProperty("token").GetString();

        // The workspace is inserted directly and its directory tree is written on disk, so the
        // listing has known content.
        var workspace = new AppWorkspace { ID = "bk_ws", Name = "bk_ws", Groups = "users" };
        MasterDatabase.Instance.Workspaces.InsertOrUpdate(workspace);
        workspace.CreateDirectory("sub");
        File.WriteAllText(workspace.GetFullPath("sub/a.txt"), "backup me");
        File.WriteAllText(workspace.GetFullPath("sub/a.xwsthumb"), "thumb");

        // FileList returns "directories" as strings and "files" as name/size objects. Names are
        // relative paths such as "bk_ws/sub/a.txt", which is why master.db shows up at the top
        // level.
        var list = JsonDocument.Parse(await http.GetStringAsync($"/Backup/FileList?token={token}")).RootElement;
        Assert.Contains("bk_ws/sub", list.GetProperty("directories").EnumerateArray().Select(d => d.GetString()));
        var files = list.GetProperty("files").EnumerateArray().ToDictionary(f => f.GetProperty("name").GetString()!, f => f.GetProperty("size").GetInt64());
        // 9 is the byte length of "backup me". The .xwsthumb file sits beside it but must be left
        // out of the list.
        Assert.Equal(9, files["bk_ws/sub/a.txt"]);
        Assert.Contains("master.db", files.Keys);
        Assert.DoesNotContain("bk_ws/sub/a.xwsthumb", files.Keys);

        var download = await http.GetAsync($"/Backup/Download?token={token}&file={Uri.EscapeDataString("bk_ws/sub/a.txt")}");
        Assert.Equal(HttpStatusCode.OK, download.StatusCode);
        Assert.Equal("backup me", await download.Content.ReadAsStringAsync());

        // Three paths leave the data folder: a parent-relative file, a sibling "App_Data2" that
        // shares the data folder's name prefix, and an absolute path. All three must get 403.
        File.WriteAllText(Path.Combine(_app.ContentRoot, "outside.txt"), "outside");
        Directory.CreateDirectory(Path.Combine(_app.ContentRoot, "App_Data2"));
        File.WriteAllText(Path.Combine(_app.ContentRoot, "App_Data2", "x.txt"), "sibling");
        foreach (var path in new[] { "../outside.txt", "../App_Data2/x.txt", Path.Combine(_app.ContentRoot, "outside.txt") })
            Assert.Equal(HttpStatusCode.Forbidden, (await http.GetAsync($"/Backup/Download?token={token}&file={Uri.EscapeDataString(path)}")).StatusCode);

        // After Logout the same token is refused for both listing and downloading.
        Assert.Equal(HttpStatusCode.OK, (await http.GetAsync($"/Backup/Logout?token={token}")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await http.GetAsync($"/Backup/FileList?token={token}")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await http.GetAsync($"/Backup/Download?token={token}&file=master.db")).StatusCode);
    }

    [Fact]
    public async Task LoginNeedsTheKeyAnAdminAndThePassword()
    {
        _app.CreateUser("bk_admin2", "pw-bk2", "users,admins");
        _app.CreateUser("bk_user", "pw-user", "users");
        var http = _app.NewClient();
        var key = AppConfig.Instance.ApiKey;

        // Each refused login differs from the accepted last one in a single point: a key with an
        // extra character, a user outside admins, a wrong password, or an unknown user.
        Assert.Equal(HttpStatusCode.Forbidden, (await Login(http, "bk_admin2", "pw-bk2", key + "x")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await Login(http, "bk_user", "pw-user", key)).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await Login(http, "bk_admin2", "pw-wrong", key)).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await Login(http, "bk_nobody", "pw-bk2", key)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await Login(http, "bk_admin2", "pw-bk2", key)).StatusCode);
    }
}
