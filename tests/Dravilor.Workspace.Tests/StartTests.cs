/*
 * Checks what the app's first start leaves behind: a config file with four generated keys and
 * secrets, and a master database seeded with an admin user and two groups. It also checks that the
 * admin can sign in and load a configuration page showing the current app title.
 */
using System.Text.Json;

namespace Dravilor.Workspace.Tests;

[Collection("app")]
public class StartTests(AppFixture app)
{
    [Fact]
    public async Task FirstStartWritesConfigAndSeedsMasterDatabase()
    {
        // GetProperty throws if a key is missing, and the assertion then also requires a non-empty
        // string; the key name is the failure message.
        var config = JsonDocument.Parse(await File.ReadAllTextAsync(Path.Combine(app.ContentRoot, "App_Data", "config.json"))).RootElement;
        foreach (var key in new[] { "rsaPrivateKey", "rsaPublicKey", "apiKey", "turnSecret" })
            Assert.False(string.IsNullOrEmpty(config.GetProperty(key).GetString()), key);
        Assert.True(File.Exists(Path.Combine(app.ContentRoot, "App_Data", "master.db")));
        Assert.NotNull(MasterDatabase.Instance.Users.Find("admin"));
        Assert.NotNull(MasterDatabase.Instance.Groups.Find("admins"));
        Assert.NotNull(MasterDatabase.Instance.Groups.Find("users"));
    }

    [Fact]
    public async Task AdminSignsInAndConfigRendersTheCompiledView()
    {
        var client = await app.SignIn("admin", AppFixture.AdminPassword);
        var html = await client.GetStringAsync("/Admin/Config");
        Assert.Contains(AppConfig.Instance.AppTitle, html);
        Assert.Contains("name=\"smtpUser\"", html);
    }
}
