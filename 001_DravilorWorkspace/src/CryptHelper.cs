/*
 * Provides URL-safe Base64 helpers and RSA signing for keys kept as text. Keys are 2048-bit RSA in
 * PKCS#1 form, encoded with EncodeUrlBase64. Signatures use SHA-256 with PKCS#1 v1.5 padding over
 * the UTF-8 bytes of the content.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace Dravilor.Workspace
{
    public static class CryptHelper
    {
        /// <summary>
        /// Swaps / and + for _ and - and drops the '=' padding, so the result can sit in a URL.
        /// </summary>
        public static string EncodeUrlBase64(byte[] data)
        {
            return Convert.ToBase64String(data).Replace('/', '_').Replace('+', '-').Replace("=", "");
        }

        public static byte[] DecodeUrlBase64(string data)
        {
            data = data.Replace('_', '/').Replace('-', '+');
            // Restores the padding from the length: a remainder of 2 adds "==", a remainder of 3
            // adds "=", and 0 adds nothing. A remainder of 1 cannot come from EncodeUrlBase64 and
            // makes FromBase64String throw.
            var moduloLength = 4 - (data.Length % 4);
            if (moduloLength > 0 && moduloLength < 4)
            {
                data += new string('=', moduloLength);
            }

            return Convert.FromBase64String(data.Replace('_', '/').Replace('-', '+'));
        }

        public static KeyValuePair<string, string> GenerateKeyPair()
        {
            using (var rsa = RSA.Create(2048))
            {
                var privateKey = EncodeUrlBase64(rsa.ExportRSAPrivateKey());
                var publicKey = EncodeUrlBase64(rsa.ExportRSAPublicKey());
                // Key holds the private key and Value holds the public key.
                return new KeyValuePair<string, string>(privateKey, publicKey);
            }
        }

        public static string CreateSignature(string content, string privateKey, string publicKey)
        {
            using (var rsa = RSA.Create())
            {
                rsa.ImportRSAPrivateKey(DecodeUrlBase64(privateKey), out _);
                var encrypted = rsa.SignData(Encoding.UTF8.GetBytes(content), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                return EncodeUrlBase64(encrypted);
            }
        }

        public static bool VerifySignature(string content, string signature, string privateKey, string publicKey)
        {
            using (var rsa = RSA.Create())
            {
                rsa.ImportRSAPrivateKey(DecodeUrlBase64(privateKey), out _);
                rsa.ImportRSAPublicKey(DecodeUrlBase64(publicKey), out _);
                return rsa.VerifyData(Encoding.UTF8.GetBytes(content), DecodeUrlBase64(signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
        }
    }
}
