// Stand-in for the SpawnDev.RTC.Server package, which no registry here serves: only the member the
// app calls. It makes TURN REST credentials as coturn's use-auth-secret checks them.
using System.Security.Cryptography;
using System.Text;

namespace SpawnDev.RTC.Server;

public static class EphemeralTurnCredentials
{
    /// <summary>Username "&lt;unix expiry&gt;:&lt;user&gt;", credential base64(HMAC-SHA1(secret, username)).</summary>
    public static (string Username, string Credential) Generate(string secret, string user, TimeSpan lifetime)
    {
        var username = DateTimeOffset.UtcNow.Add(lifetime).ToUnixTimeSeconds() + ":" + user;
        var credential = Convert.ToBase64String(HMACSHA1.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(username)));
        return (username, credential);
    }
}
