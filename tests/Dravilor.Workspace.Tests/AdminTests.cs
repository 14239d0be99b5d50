/*
 * Exercises the admin pages over HTTP as a signed-in admin, then checks the effects directly in
 * MasterDatabase and on disk. The fixture is shared through the "app" collection, so every id used
 * here starts with "admintests" to keep it apart from other tests' data. The first test runs
 * create, edit, sign-in and delete in one order, and later steps rely on the records and the form
 * token made by earlier ones.
 */
using System.Net;

namespace Dravilor.Workspace.Tests;

[Collection("app")]
public class AdminTests(AppFixture app)
{
    private static FormUrlEncodedContent Form(params (string Key, string Value)[] fields) =>
        new(fields.Select(f => KeyValuePair.Create(f.Key, f.Value)));

    [Fact]
    public async Task AdminCreatesAndEditsGroupWorkspaceAndUser()
    {
        var admin = await app.SignIn("admin", AppFixture.AdminPassword);
        Assert.Contains("/Admin/Config", await admin.GetStringAsync("/Admin/Index"));
        // One form token is read from the Groups page and reused for every later post in this
        // test.
        var token = await AppFixture.FormToken(admin, "/Admin/Groups");
        // The first post carries no token, so it must fail with 400 and leave no group behind.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsync("/Admin/CreateGroup", Form(("id", "admintests_g"), ("name", "AdminTests Group")))).StatusCode);
        Assert.DoesNotContain("AdminTests Group", await admin.GetStringAsync("/Admin/Groups"));

        await admin.PostAsync("/Admin/CreateGroup", Form(token, ("id", "admintests_g"), ("name", "AdminTests Group")));
        Assert.Contains("AdminTests Group", await admin.GetStringAsync("/Admin/Groups"));

        // The id "AdminTests Space" is stored as "admintestsspace", lowercased with the space
        // removed, while the name keeps the text as typed.
        await admin.PostAsync("/Admin/CreateWorkspace", Form(token, ("id", "AdminTests Space"), ("groups", "admintests_g")));
        var workspace = MasterDatabase.Instance.Workspaces.Find("admintestsspace")!;
        Assert.Equal(("AdminTests Space", "admintests_g"), (workspace.Name, workspace.Groups));
        Assert.True(Directory.Exists(workspace.GetFullPath("")));
        Assert.Contains("/Admin/EditWorkspace/admintestsspace", await admin.GetStringAsync("/Admin/Workspaces"));
        Assert.Contains("value=\"admintests_g\" checked=\"checked\"", await admin.GetStringAsync("/Admin/EditWorkspace/admintestsspace"));
        // The two "groups" values are stored joined as "users,admintests_g". The reference fetched
        // before the save already shows the new name.
        await admin.PostAsync("/Admin/SaveWorkspace", Form(token, ("id", "admintestsspace"), ("name", "Renamed"), ("groups", "users"), ("groups", "admintests_g")));
        Assert.Equal(("Renamed", "users,admintests_g"), (workspace.Name, MasterDatabase.Instance.Workspaces.Find("admintestsspace")!.Groups));

        await admin.PostAsync("/Admin/CreateUser", Form(token, ("id", "AdminTests_U"), ("name", "AT User"), ("email", "at@example.com"), ("password", "pw"), ("groups", "admintests_g")));
        Assert.Contains("/Admin/EditUser/admintests_u", await admin.GetStringAsync("/Admin/Users"));
        Assert.Contains("value=\"at@example.com\"", await admin.GetStringAsync("/Admin/EditUser/admintests_u"));
        // An empty email clears the address, and an empty password leaves the old one in place:
        // "pw" still signs in afterwards, by both the lowercase and the original mixed-case id.
        await admin.PostAsync("/Admin/SaveUser", Form(token, ("id", "admintests_u"), ("name", "AT Renamed"), ("email", ""), ("password", ""), ("groups", "users")));
        var user = MasterDatabase.Instance.Users.Find("admintests_u")!;
        Assert.Equal(("AT Renamed", "", "users"), (user.Name, user.EMail, user.Groups));
        await app.SignIn("admintests_u", "pw");
        await app.SignIn("AdminTests_U", "pw");
        // Only id, name and password are sent, which is enough to change the password to "pw2".
        await admin.PostAsync("/Admin/SaveUser", Form(token, ("id", "admintests_u"), ("name", "AT Renamed"), ("password", "pw2")));
        await app.SignIn("admintests_u", "pw2");

        // An admin cannot delete their own account; the "admin" record is still there afterwards.
        await admin.PostAsync("/Admin/DeleteUser/admin", Form(token));
        Assert.NotNull(MasterDatabase.Instance.Users.Find("admin"));
        await admin.PostAsync("/Admin/DeleteUser/admintests_u", Form(token));
        Assert.Null(MasterDatabase.Instance.Users.Find("admintests_u"));
        await admin.PostAsync("/Admin/DeleteWorkspace/admintestsspace", Form(token));
        Assert.Null(MasterDatabase.Instance.Workspaces.Find("admintestsspace"));
        // The old reference's path shows that deleting the workspace also removes its directory.
        Assert.False(Directory.Exists(workspace.GetFullPath("")));
    }

    [Fact]
    public async Task NonAdminsAreSentHome()
    {
        // A plain user and an anonymous client must both be redirected home. Their CreateGroup
        // posts carry no token, and the final null check shows that no group was created either
        // way.
        app.CreateUser("admintests_plain", "pw");
        var user = await app.SignIn("admintests_plain", "pw");
        foreach (var client in new[] { user, app.NewClient() })
        {
            Assert.Equal("/Home/Index", (await client.GetAsync("/Admin/Users")).Headers.Location!.ToString());
            await client.PostAsync("/Admin/CreateGroup", Form(("id", "admintests_hack"), ("name", "x")));
        }
        Assert.Null(MasterDatabase.Instance.Groups.Find("admintests_hack"));
    }

    /// <summary>
    /// Each case has a value the server must refuse: a chat message limit of 0, or a TURN host
    /// given as a full https URL. The unchanged AppTitle shows that a refused save stores none of
    /// its fields.
    /// </summary>
    [Theory]
    [InlineData("0", "")]
    [InlineData("50", "https://turn.example.com")]
    public async Task SaveConfigRefusesBadLimitOrTurnHost(string limit, string turnHost)
    {
        var admin = await app.SignIn("admin", AppFixture.AdminPassword);
        var title = AppConfig.Instance.AppTitle;
        var response = await admin.PostAsync("/Admin/SaveConfig", Form(await AppFixture.FormToken(admin, "/Admin/Config"), ("appTitle", "AdminTests Title"), ("chatMessageLimit", limit), ("turnHost", turnHost)));
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Equal(title, AppConfig.Instance.AppTitle);
    }
}
