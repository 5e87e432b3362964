/*
 * Encrypts and decrypts strings with AES under a 256-bit key derived by PBKDF2 from a passphrase,
 * with a fresh random 16-byte salt for each encryption. EncryptString writes salt, then IV, then
 * cipher text into one buffer and Base64-encodes it. DecryptString reads those parts back in the
 * same order, so both sides must agree on SaltSize, Iterations and the AES block size.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace CommonLib
{
    /// <summary>
    /// AES-256 with a key derived from the passphrase; the salt and IV are stored before the cipher
    /// text, and the whole is Base64.
    /// </summary>
    public static class Encryption
    {
        /// <summary>
        /// Changing SaltSize or Iterations makes everything encrypted earlier undecryptable.
        /// </summary>
        private const int SaltSize = 16;
        private const int Iterations = 10000;

        public static string EncryptString(string plainText, string passphrase)
        {
            var salt = new byte[SaltSize];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(salt);
            using (var aes = CreateAes(passphrase, salt))
            using (var ms = new MemoryStream())
            {
                aes.GenerateIV();
                ms.Write(salt, 0, salt.Length);
                ms.Write(aes.IV, 0, aes.IV.Length);
                // The CryptoStream must be disposed before ms.ToArray so the final padded block is
                // written into ms.
                using (var cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    var data = Encoding.UTF8.GetBytes(plainText);
                    cs.Write(data, 0, data.Length);
                }
                return Convert.ToBase64String(ms.ToArray());
            }
        }

        public static string DecryptString(string cipherText, string passphrase)
        {
            var all = Convert.FromBase64String(cipherText);
            var salt = new byte[SaltSize];
            Array.Copy(all, salt, SaltSize);
            using (var aes = CreateAes(passphrase, salt))
            {
                // AES blocks are 128 bits, so the IV is 16 bytes and the cipher text starts at
                // offset 16 + 16 = 32.
                var iv = new byte[aes.BlockSize / 8];
                Array.Copy(all, SaltSize, iv, 0, iv.Length);
                aes.IV = iv;
                var offset = SaltSize + iv.Length;
                using (var decryptor = aes.CreateDecryptor())
                {
                    var plain = decryptor.TransformFinalBlock(all, offset, all.Length - offset);
                    return Encoding.UTF8.GetString(plain);
                }
            }
        }

        private static Aes CreateAes(string passphrase, byte[] salt)
        {
            var aes = Aes.Create();
            // This constructor is PBKDF2 with HMAC-SHA1; taking 32 bytes selects AES-256.
            using (var kdf = new Rfc2898DeriveBytes(passphrase, salt, Iterations))
            {
                aes.Key = kdf.GetBytes(32);
            }
            return aes;
        }
    }
}
