/*
 * Builds and reads signed login tokens. SetContent stores a LoginTokenContent's JSON as URL-safe
 * Base64, and Sign signs that encoded text with the RSA key from AppConfig. ToTokenString then
 * encodes the whole token, content and signature together, as one URL-safe string. FromTokenString
 * and GetContent reverse these steps.
 */
using System;
using System.Text;
using System.Text.Json;
using Dravilor.Workspace.DBCore;

namespace Dravilor.Workspace
{
    public class LoginToken : JsonSerializableObject
    {
        public string Content { get; set; } = string.Empty;
        public string Signature { get; set; } = string.Empty;

        public void SetContent(LoginTokenContent content)
        {
            Content = CryptHelper.EncodeUrlBase64(Encoding.UTF8.GetBytes(content.ToJsonString()));
        }

        public LoginTokenContent GetContent()
        {
            return FromJsonString<LoginTokenContent>(Encoding.UTF8.GetString(CryptHelper.DecodeUrlBase64(Content)));
        }

        public bool Verify()
        {
            return CryptHelper.VerifySignature(Content, Signature, AppConfig.Instance.RsaPrivateKey, AppConfig.Instance.RsaPublicKey);
        }

        /// <summary>
        /// Call this after SetContent. The signature covers the current Content text, so changing
        /// Content afterwards makes Verify fail, and replacing the configured keys does the same.
        /// </summary>
        public void Sign()
        {
            Signature = CryptHelper.CreateSignature(Content, AppConfig.Instance.RsaPrivateKey, AppConfig.Instance.RsaPublicKey);
        }

        public string ToTokenString()
        {
            return CryptHelper.EncodeUrlBase64(Encoding.UTF8.GetBytes(ToJsonString()));
        }

        public static LoginToken FromTokenString(string token)
        {
            return FromJsonString<LoginToken>(Encoding.UTF8.GetString(CryptHelper.DecodeUrlBase64(token)));
        }
    }

    public class LoginTokenContent : JsonSerializableObject
    {
        public string? Token { get; set; }
        public DateTime ExpirationDate { get; set; }

        public string? UserID { get; set; }

        public string? UserGroups { get; set; }

        /// <summary>
        /// UserGroups must be set before this call; its value is split on commas.
        /// </summary>
        public string[] GetGroups() => this.UserGroups!.Split(',');
    }
}
