using System.Net;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

namespace Dravilor.Workspace.Tests;

/// <summary>
/// The real program on a loopback port, with a temporary content root (App_Data lands there). The
/// app keeps its state in statics, so all test classes share this one instance.
/// </summary>
public sealed class AppFixture : WebApplicationFactory<Program>
{
    public const string AdminPassword = "<default-admin-password>";

    public string ContentRoot { get; } = Directory.CreateTempSubdirectory("dravilor-tests-").FullName;

    public static string SourceRoot { get; } = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../001_DravilorWorkspace/src"));

    public AppFixture()
    {
        UseKestrel(0);
        StartServer();
        var address = Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        BaseAddress = new Uri(address.Replace("[::]", "127.0.0.1").Replace("0.0.0.0", "127.0.0.1"));
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseContentRoot(ContentRoot);
        builder.UseWebRoot(Path.Combine(SourceRoot, "wwwroot"));
        builder.UseEnvironment("Development");
    }

    public Uri BaseAddress { get; }

    /// <summary>A client with its own cookies, not following redirects.</summary>
    public HttpClient NewClient() => new(new SocketsHttpHandler { AllowAutoRedirect = false, CookieContainer = new CookieContainer() }) { BaseAddress = BaseAddress };

    /// <summary>A client signed in through the login form.</summary>
    public async Task<HttpClient> SignIn(string id, string password)
    {
        var client = NewClient();
        var response = await client.PostAsync("/Home/ConfirmLogin", new FormUrlEncodedContent(new Dictionary<string, string> { ["id"] = id, ["password"] = password }));
        Assert.True(response.StatusCode == HttpStatusCode.Redirect, await response.Content.ReadAsStringAsync());
        Assert.EndsWith("/App/Overview", response.Headers.Location!.ToString());
        return client;
    }

    /// <summary>The antiforgery token that a page's forms carry.</summary>
    public static string AntiforgeryToken(string html) => Regex.Match(html, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;

    /// <summary>The antiforgery field of the forms on a page, for posting them.</summary>
    public static async Task<(string, string)> FormToken(HttpClient client, string page) =>
        ("__RequestVerificationToken", AntiforgeryToken(await client.GetStringAsync(page)));

    /// <summary>A new user in the given groups (admin-free path: straight into the master database).</summary>
    public AppUser CreateUser(string id, string password, string groups = "users", string email = "")
    {
        var user = new AppUser { ID = id, Name = id + " Name", PwdHash = SessionManagement.ToSha512(password), Groups = groups, EMail = email };
        MasterDatabase.Instance.Users.InsertOrUpdate(user);
        return user;
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        try { Directory.Delete(ContentRoot, true); } catch (IOException) { }
    }
}

[CollectionDefinition("app")]
public sealed class AppCollection : ICollectionFixture<AppFixture> { }
