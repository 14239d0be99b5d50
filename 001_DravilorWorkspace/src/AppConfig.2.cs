using System.IO;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using System.Security.Cryptography;
using Dravilor.Workspace.DBCore;

namespace Dravilor.Workspace
{
    public class AppConfig
    {
        public static AppConfig Instance = new AppConfig();

        public string AppTitle { get; set; } = "Elratra Workspaces";

        public string ApiKey { get; set; } = string.Empty;

        public string RsaPublicKey { get; set; } = string.Empty;

        public string RsaPrivateKey { get; set; } = string.Empty;

        public bool TwoFactorEnabled { get; set; } = true;

        public string SmtpHost { get; set; } = "smtp.ionos.de";

        public int SmtpPort { get; set; } = 587;

        public string SmtpUser { get; set; } = "";

        public string SmtpPwd { get; set; } = "";

        public bool SmtpSsl { get; set; } = true;

        public static void Init()
        {
            var filepath = Path.Combine(AppInit.AppDataPath, "config.json");
            if(File.Exists(filepath))
            {
                Instance = JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(filepath), new JsonSerializerOptions
                {
                    PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                    WriteIndented = true
                });
                if (string.IsNullOrEmpty(Instance.RsaPrivateKey))
                {
                    var keyPair = CryptHelper.GenerateKeyPair();
                    Instance.RsaPrivateKey = keyPair.Key;
                    Instance.RsaPublicKey = keyPair.Value;
                    Save();
                }
                if (string.IsNullOrEmpty(Instance.ApiKey))
                {
                    Instance.ApiKey = IDGenerator.GenerateStrongGUID();
                    Save();
                }
            }
            else
            {
                if (string.IsNullOrEmpty(Instance.RsaPrivateKey))
                {
                    var keyPair = CryptHelper.GenerateKeyPair();
                    Instance.RsaPrivateKey = keyPair.Key;
                    Instance.RsaPublicKey = keyPair.Value;
                }
                if (string.IsNullOrEmpty(Instance.ApiKey))
                {
                    Instance.ApiKey = IDGenerator.GenerateStrongGUID();
                }
                Save();
            }
        }

        public static void Save()
        {
            var filepath = Path.Combine(AppInit.AppDataPath, "config.json");
            File.WriteAllText(filepath, JsonSerializer.Serialize(Instance, new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                WriteIndented = true
            }));
        }
    }
}
