using Microsoft.AspNetCore.Hosting;
using System.IO;

namespace Dravilor.Workspace
{
    public static class AppInit
    {
        public const bool TEST_MODE = false;

        public static string ContentPath { get; private set; } = string.Empty;

        public static string AppDataPath { get;private set; } = string.Empty;

        public static void Init(IWebHostEnvironment environment)
        {
            AppDataPath = Path.Combine(environment.ContentRootPath, "App_Data");
            
            if (!Directory.Exists(AppDataPath)) 
            {
                Directory.CreateDirectory(AppDataPath);
            }

            ContentPath = Path.Combine(environment.ContentRootPath, "wwwroot");

            AppConfig.Init();

            MasterDatabase.Instance = new MasterDatabase(Path.Combine(AppDataPath, "master.db"));
        }
    }
}
