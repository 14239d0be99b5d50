using System.Security.Cryptography;

namespace Dravilor.Workspace.DBCore
{
    public static class IDGenerator
    {
        /// <summary>Entity IDs.</summary>
        public static string GenerateGUID() => Guid.NewGuid().ToString("N");

        /// <summary>Cryptographically random IDs for secrets: share links, keys and tokens.</summary>
        public static string GenerateStrongGUID() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
    }
}
