/*
 * Sets up the App_Data and wwwroot paths under the content root, then loads the configuration and
 * opens the master database. The order matters: AppConfig.Init reads config.json from AppDataPath.
 * The development TURN default is applied only after that load, so it fills an empty configuration
 * and is saved into it.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;

namespace Dravilor.Workspace;

public static class AppInit
{
    public static string ContentPath { get; private set; } = string.Empty;
    public static string AppDataPath { get; private set; } = string.Empty;

    public const bool TEST_MODE = false;

    public static void Init(IWebHostEnvironment environment)
    {
        AppDataPath = Path.Combine(environment.ContentRootPath, "App_Data");

        if (!Directory.Exists(AppDataPath))
        {
            Directory.CreateDirectory(AppDataPath);
        }

        ContentPath = Path.Combine(environment.ContentRootPath, "wwwroot");

        AppConfig.Init();

        // In development, default the TURN host to localhost when nothing is configured.
        if (environment.IsDevelopment() &&
            string.IsNullOrWhiteSpace(AppConfig.Instance.TurnHost) &&
            string.IsNullOrWhiteSpace(AppConfig.Instance.TurnPublicIp))
        {
            AppConfig.Instance.TurnHost = "localhost";
            AppConfig.Save();
        }

        MasterDatabase.Instance = new MasterDatabase(Path.Combine(AppDataPath, "master.db"));
    }
}
