using System;
using System.IO;
using System.Security.Cryptography;

namespace PELDEBEX.ServerCluster.Channel.Secure
{
    public class EncryptionProviderFactory
    {
        private readonly ClientChannelSettings settings;

        public EncryptionProviderFactory(ClientChannelSettings settings)
        {
            this.settings = settings;
        }

        /// <summary>
        /// The encryptor for a session's shared key while the settings ask for encryption; null otherwise.
        /// </summary>
        public EncryptionProvider CreateProvider(string sharedKey) => settings.UseEncryptedChannel ? new EncryptionProvider(sharedKey) : null;
    }

    /// <summary>
    /// AES with a session's shared key (Base64); each message carries its own IV ahead of the cipher.
    /// </summary>
    public class EncryptionProvider
    {
        private readonly byte[] key;

        public EncryptionProvider(string sharedKey)
        {
            key = Convert.FromBase64String(sharedKey);
        }

        public Stream Encrypt(Stream input) => Transform(input, true);

        public Stream Decrypt(Stream input) => Transform(input, false);

        private Stream Transform(Stream input, bool encrypt)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = key;
                var output = new MemoryStream();
                if (encrypt)
                {
                    output.Write(aes.IV, 0, aes.IV.Length);
                }
                else
                {
                    aes.IV = new BinaryReader(input).ReadBytes(aes.IV.Length);
                }
                var cryptoStream = new CryptoStream(output, encrypt ? aes.CreateEncryptor() : aes.CreateDecryptor(), CryptoStreamMode.Write);
                input.CopyTo(cryptoStream);
                cryptoStream.FlushFinalBlock();
                output.Position = 0;
                return output;
            }
        }
    }
}
