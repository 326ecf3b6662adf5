/*
 * RSA helpers for the handshake: a fresh 2048-bit key pair as XML strings, and OAEP encryption of
 * UTF-8 text to Base64 and back. The private key's XML also holds the public values, so either
 * string works for Encrypt, but only the private one decrypts.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace PELDEBEX.ServerCluster.Channel.Secure
{
    public static class RSAEncryptionService
    {
        public static void GetKeyPairs(out string privateKey, out string publicKeyContent)
        {
            using (var rsa = new RSACryptoServiceProvider(2048))
            {
                privateKey = rsa.ToXmlString(true);
                publicKeyContent = rsa.ToXmlString(false);
            }
        }

        public static string Encrypt(string text, string publicKey)
        {
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(publicKey);
                // OAEP with SHA-1 under a 2048-bit key fits at most 214 bytes of UTF-8 (256 - 2*20
                // - 2); longer text throws.
                return Convert.ToBase64String(rsa.Encrypt(Encoding.UTF8.GetBytes(text), true));
            }
        }

        public static string Decrypt(string cipher, string privateKey)
        {
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(privateKey);
                return Encoding.UTF8.GetString(rsa.Decrypt(Convert.FromBase64String(cipher), true));
            }
        }
    }
}
