/*
 * Configures and runs the web host: application init, MVC with views, sessions, SignalR hubs with
 * their shared singletons, static files and the default route.
 */
using Dravilor.Workspace;
using Microsoft.Extensions.FileProviders;

var builder = WebApplication.CreateBuilder(args);

AppInit.Init(builder.Environment);

builder.Services.AddControllersWithViews();
builder.Services.AddSession(options =>
{
    options.IdleTimeout = TimeSpan.FromHours(8);
    options.Cookie.HttpOnly = true;
    options.Cookie.IsEssential = true;
});
builder.Services.AddSignalR();
builder.Services.AddSingleton<CommunicationPresence>();
builder.Services.AddSingleton<VideoConferences>();
builder.Services.AddSingleton<ProjectLocks>();
// The factory runs on first resolution, and every consumer then shares the same TURN settings
// object.
builder.Services.AddSingleton(_ => AppConfig.Instance.GetTurnSettings());

var app = builder.Build();

if (!app.Environment.IsDevelopment())
{
    app.UseExceptionHandler("/Home/Error");
}

app.UseStaticFiles();
var nodeModules = Path.Combine(builder.Environment.ContentRootPath, "node_modules");
if (Directory.Exists(nodeModules))
{
    // Serves node_modules under /lib, and only when that folder exists in the content root.
    app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(nodeModules), RequestPath = "/lib" });
}
app.UseRouting();
// Session middleware sits before the hub and controller endpoints so that they can read the
// session.
app.UseSession();

app.MapHub<CommunicationHub>("/hubs/communication");
app.MapHub<VideoConferenceHub>("/hubs/videoconference");
app.MapControllerRoute(name: "default", pattern: "{controller=Home}/{action=Index}/{id?}");

app.Run();

public partial class Program { }
