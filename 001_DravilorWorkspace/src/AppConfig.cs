/*
 * Holds the application settings as one process-wide instance. Init loads it from config.json in
 * the App_Data folder. When the RSA keys, TURN secret or API key are missing, Init generates them
 * and saves them. Save writes the current Instance back with the same camelCase options, so the
 * file round-trips through Init. GetTurnSettings validates the TURN host and public IP and then
 * builds a TurnSettings record from them, resolving the host through DNS when no IP is set. Every
 * property is a plain setter except ChatMessageLimit, which rejects values out of range.
 */
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;
using Dravilor.Workspace.DBCore;
using System.Net.Sockets;

namespace Dravilor.Workspace
{
    public class AppConfig
    {
        /// <summary>
        /// Upper bound enforced by the ChatMessageLimit setter; the lower bound there is 1.
        /// </summary>
        public const int MaxChatMessageLimit = 1000;

        /// <summary>
        /// Init replaces this object wholesale when config.json exists, so any reference captured
        /// before Init still points to the defaults object.
        /// </summary>
        public static AppConfig Instance = new AppConfig();

        /// <summary>
        /// Left out of config.json while null, so an unset public IP does not appear in the saved
        /// file.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? TurnPublicIp { get; set; }
        public string AppTitle { get; set; } = "Elratra Workspaces";

        /// <summary>
        /// API Key for Workspace desktop applications to create app links
        /// </summary>
        public string ApiKey { get; set; } = string.Empty;

        public string TurnSecret { get; set; } = string.Empty;

        public string TurnHost { get; set; } = string.Empty;

        public string RsaPublicKey { get; set; } = string.Empty;

        public string RsaPrivateKey { get; set; } = string.Empty;

        public bool TwoFactorEnabled { get; set; } = true;

        public string SmtpHost { get; set; } = "smtp.ionos.de";
        public int SmtpPort { get; set; } = 587;
        public string SmtpUser { get; set; } = "";
        public string SmtpPwd { get; set; } = "";
        public bool SmtpSsl { get; set; } = true;

        /// <summary>
        /// The setter throws for values outside 1..1000, and the deserializer goes through this
        /// setter, so such a value in config.json makes Init throw.
        /// </summary>
        private int _chatMessageLimit = 50;
        public int ChatMessageLimit
        {
            get { return _chatMessageLimit; }
            set
            {
                if (value < 1 || value > MaxChatMessageLimit)
                {
                    throw new ArgumentOutOfRangeException(nameof(value), $"Chat message limit must be between 1 and {MaxChatMessageLimit}.");
                }

                _chatMessageLimit = value;
            }
        }

        /// <summary>
        /// Null, empty or whitespace counts as valid because the IP is optional; otherwise only an
        /// IPv4 literal passes, so an IPv6 address fails.
        /// </summary>
        public static bool IsValidTurnPublicIp(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return true;
            }

            return IPAddress.TryParse(value, out var address) && address.AddressFamily == AddressFamily.InterNetwork;
        }

        /// <summary>
        /// Uri.CheckHostName must report a DNS name or an IPv4 address. A value with a scheme or
        /// port, or an IPv6 address, is rejected. An empty value passes because the host is
        /// optional.
        /// </summary>
        public static bool IsValidTurnHost(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return true;
            }

            var hostNameType = Uri.CheckHostName(value);
            return hostNameType == UriHostNameType.Dns || hostNameType == UriHostNameType.IPv4;
        }

        public TurnSettings GetTurnSettings()
        {
            if (!IsValidTurnPublicIp(TurnPublicIp))
            {
                throw new InvalidOperationException("TURN public IP must be an IPv4 address.");
            }

            if (!IsValidTurnHost(TurnHost))
            {
                throw new InvalidOperationException("TURN host must be a DNS name or IPv4 address without a scheme or port.");
            }

            // The host falls back to the public IP text: with TurnHost empty and TurnPublicIp set
            // to an IPv4 literal, Host and PublicIp both carry that same address.
            var turnHost = string.IsNullOrWhiteSpace(TurnHost) ? TurnPublicIp : TurnHost;

            IPAddress? publicIp = null;

            // An explicit IP takes priority over DNS. With only TurnHost set, the first IPv4
            // address from Dns.GetHostAddresses is used, and lookup failures surface as exceptions
            // from that call.
            if (!string.IsNullOrWhiteSpace(TurnPublicIp))
            {
                publicIp = IPAddress.Parse(TurnPublicIp);
            }
            else if (!string.IsNullOrWhiteSpace(turnHost))
            {
                // No IP configured — resolve the TURN hostname to an IPv4 address.
                publicIp = Dns.GetHostAddresses(turnHost!)
                    .FirstOrDefault(ip => ip.AddressFamily == AddressFamily.InterNetwork)
                    ?? throw new InvalidOperationException($"TURN hostname '{turnHost}' has no IPv4 (A) record.");
            }

            return new TurnSettings(publicIp!, turnHost!, TurnSecret);
        }

        public static void Init()
        {
            // With an existing file, each missing secret is generated and saved at once, and every
            // Save writes the whole Instance.
            var filePath = Path.Combine(AppInit.AppDataPath, "config.json");
            if (File.Exists(filePath))
            {
                var content = File.ReadAllText(filePath);
                Instance = JsonSerializer.Deserialize<AppConfig>(content, new JsonSerializerOptions()
                {
                    PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                    WriteIndented = true
                })!;

                if (string.IsNullOrEmpty(Instance.RsaPrivateKey))
                {
                    // generate rsa key pair
                    var keyPair = CryptHelper.GenerateKeyPair();

                    Instance.RsaPrivateKey = keyPair.Key;
                    Instance.RsaPublicKey = keyPair.Value;
                    Save();
                }
                if (string.IsNullOrEmpty(Instance.TurnSecret))
                {
                    Instance.TurnSecret = IDGenerator.GenerateStrongGUID();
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
                // generate rsa key pair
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
                // With no file yet, a fresh TURN secret is always generated, and this single Save
                // creates config.json holding all the generated values.
                Instance.TurnSecret = IDGenerator.GenerateStrongGUID();
                Save();
            }
        }

        /// <summary>
        /// Overwrites config.json with the whole Instance. AppInit.AppDataPath must already be set,
        /// or the file is written relative to the working directory.
        /// </summary>
        public static void Save()
        {
            var filePath = Path.Combine(AppInit.AppDataPath, "config.json");
            File.WriteAllText(filePath, JsonSerializer.Serialize<AppConfig>(Instance, new JsonSerializerOptions()
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                WriteIndented = true
            }));
        }
    }
}
