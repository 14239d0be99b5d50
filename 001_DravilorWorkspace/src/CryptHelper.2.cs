using System;
using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography;


namespace Dravilor.Workspace
{
    public static class CryptHelper
    {
        public static string EncodeUrlBase64(byte[] data)
        {
            return Convert.ToBase64String(data).Replace('/', '_').Replace('+', '-').Replace("=", "");
        }

        public static byte[] DecodeUrlBase64(string data)
        {
            data = data.Replace('_', '/').Replace('-', '+');
            var n = 4 - (data.Length % 4);
            if (n > 0 && n < 4)
            {
                data = data + new string('=', n);
            }
            return Convert.FromBase64String(data.Replace('_', '/').Replace('-', '+'));
        }

        public static KeyValuePair<string, string> GenerateKeyPair()
        {
            using (var rsa = RSA.Create(2048))
            {
                var privatekey = EncodeUrlBase64(rsa.ExportRSAPrivateKey());
                var publickey = EncodeUrlBase64(rsa.ExportRSAPublicKey());
                return new KeyValuePair<string, string>(privatekey, publickey);
            }
        }

        public static string CreateSignature(string content, string privateKey, string publicKey)
        {
            using (var rsa = RSA.Create())
            {
                int n;
                rsa.ImportRSAPrivateKey(DecodeUrlBase64(privateKey), out n);
                var data = rsa.SignData(Encoding.UTF8.GetBytes(content), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                return EncodeUrlBase64(data);
            }
        }

        public static bool VerifySignature(string content, string signature, string privateKey, string publicKey)
        {
            using (var rsa = RSA.Create())
            {
                int n;
                rsa.ImportRSAPrivateKey(DecodeUrlBase64(privateKey), out n);
                rsa.ImportRSAPublicKey(DecodeUrlBase64(publicKey), out n);
                return rsa.VerifyData(Encoding.UTF8.GetBytes(content), DecodeUrlBase64(signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
        }
    }
}
