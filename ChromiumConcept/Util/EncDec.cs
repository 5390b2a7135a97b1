/*
 * Encrypts and decrypts text with TripleDES in ECB mode with PKCS7 padding, UTF-8 on the plain
 * side and Base64 on the cipher side; both directions build their cipher through Create, so the
 * same key string and hashing flag must be passed to each.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace ChromiumConcept.Util
{
    /// <summary>
    /// TripleDES encryption of the licence data as Base64 text
    /// </summary>
    public static class EncDec
    {
        public static string Encrypt(string toEncrypt, bool useHashing, string key)
        {
            byte[] data = Encoding.UTF8.GetBytes(toEncrypt);
            using (var tdes = Create(useHashing, key))
            using (var transform = tdes.CreateEncryptor())
            {
                // The whole input is padded and encrypted in one call; for example, 20 UTF-8 bytes
                // become 24 cipher bytes, which are 32 Base64 characters.
                return Convert.ToBase64String(transform.TransformFinalBlock(data, 0, data.Length));
            }
        }

        /// <summary>
        /// Throws when the text is not Base64 or was not encrypted with this key
        /// </summary>
        public static string Decrypt(string cipherString, bool useHashing, string key)
        {
            byte[] data = Convert.FromBase64String(cipherString);
            using (var tdes = Create(useHashing, key))
            using (var transform = tdes.CreateDecryptor())
            {
                return Encoding.UTF8.GetString(transform.TransformFinalBlock(data, 0, data.Length));
            }
        }

        private static TripleDESCryptoServiceProvider Create(bool useHashing, string key)
        {
            // With hashing, the key is the 16-byte MD5 of the key string's UTF-8 bytes, a size
            // TripleDES accepts; without it, the raw bytes must be 16 or 24 long or setting Key
            // throws.
            byte[] keyArray;
            if (useHashing)
            {
                using (var md5 = new MD5CryptoServiceProvider())
                    keyArray = md5.ComputeHash(Encoding.UTF8.GetBytes(key));
            }
            else
                keyArray = Encoding.UTF8.GetBytes(key);

            return new TripleDESCryptoServiceProvider
            {
                Key = keyArray,
                Mode = CipherMode.ECB,
                Padding = PaddingMode.PKCS7
            };
        }
    }
}
