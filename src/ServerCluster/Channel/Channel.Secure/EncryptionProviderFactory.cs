/*
 * Turns a session's Base64 shared key into a stream encryptor for channel messages. The factory
 * gives null whenever the settings leave encryption off, and callers then pass streams through
 * unchanged. Each provider derives a separate MAC key from the shared key. Encrypt and Decrypt
 * both read their whole input and return a new MemoryStream rewound to its start. Two providers
 * built from the same key undo each other's Encrypt, which is how the client and server sinks pair
 * up.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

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
    /// AES with a session's shared key (Base64); each message carries its own IV ahead of the cipher and an HMAC-SHA256 tag
    /// of both after it, checked before anything is decrypted.
    /// </summary>
    public class EncryptionProvider
    {
        /// <summary>
        /// Its length after Base64 decoding (16, 24 or 32 bytes) picks AES-128, 192 or 256 when it
        /// is assigned to aes.Key; the 32-byte key from Aes.Create gives AES-256.
        /// </summary>
        private readonly byte[] key;
        /// <summary>
        /// HMAC-SHA256 of a fixed label under the AES key, 32 bytes, so the AES key itself is never
        /// used for authentication.
        /// </summary>
        private readonly byte[] macKey;

        public EncryptionProvider(string sharedKey)
        {
            key = Convert.FromBase64String(sharedKey);
            using (var keyDerivation = new HMACSHA256(key))
            {
                macKey = keyDerivation.ComputeHash(Encoding.ASCII.GetBytes("PELDEBEX message authentication"));
            }
        }

        public Stream Encrypt(Stream input) => Transform(input, true);

        public Stream Decrypt(Stream input) => Transform(input, false);

        private Stream Transform(Stream input, bool encrypt)
        {
            // A new Aes object per call generates a fresh random IV for every encrypted message.
            using (var aes = Aes.Create())
            using (var hmac = new HMACSHA256(macKey))
            {
                aes.Key = key;
                var output = new MemoryStream();
                if (encrypt)
                {
                    // The IV goes out in the clear ahead of the ciphertext; AES's 16-byte block
                    // gives a 16-byte IV.
                    output.Write(aes.IV, 0, aes.IV.Length);
                }
                else
                {
                    var message = new MemoryStream();
                    input.CopyTo(message);
                    // HashSize is 256 bits, so the tag is the last 32 bytes: for an 80-byte
                    // message tagStart is 48, which is the 16-byte IV plus 32 bytes of ciphertext.
                    // A message shorter than 32 bytes gives a negative count, and ComputeHash
                    // throws.
                    var tagStart = (int)message.Length - hmac.HashSize / 8;
                    // GetBuffer may be longer than the data, but only bytes below tagStart are
                    // hashed here.
                    var tag = hmac.ComputeHash(message.GetBuffer(), 0, tagStart);
                    // OR-ing every byte difference, rather than stopping at the first mismatch,
                    // makes the comparison take the same time however many leading bytes match.
                    var difference = 0;
                    for (var i = 0; i < tag.Length; i++)
                    {
                        difference |= tag[i] ^ message.GetBuffer()[tagStart + i];
                    }
                    if (difference != 0)
                    {
                        throw new CryptographicException("The message fails its authentication.");
                    }
                    // Rereads only the IV and ciphertext and leaves the tag off.
                    input = new MemoryStream(message.GetBuffer(), 0, tagStart);
                    // The reader advances input past the IV, so the CopyTo below feeds only the
                    // ciphertext.
                    aes.IV = new BinaryReader(input).ReadBytes(aes.IV.Length);
                }
                // The CryptoStream is never disposed, because disposing it would close output,
                // which is still returned.
                var cryptoStream = new CryptoStream(output, encrypt ? aes.CreateEncryptor() : aes.CreateDecryptor(), CryptoStreamMode.Write);
                input.CopyTo(cryptoStream);
                // This adds AES's default PKCS7 padding when encrypting and strips it when
                // decrypting; without it the last block would be lost.
                cryptoStream.FlushFinalBlock();
                if (encrypt)
                {
                    // The tag covers everything written so far, IV and ciphertext; ToArray copies
                    // only the written bytes.
                    var tag = hmac.ComputeHash(output.ToArray());
                    output.Write(tag, 0, tag.Length);
                }
                output.Position = 0;
                return output;
            }
        }
    }
}
