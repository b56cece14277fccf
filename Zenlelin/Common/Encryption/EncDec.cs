/*
 * Decrypt turns base64 text back into a UTF-8 string, using the key bytes that GetKey supplies.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Zenlelin.Common.Encryption
{
    /// <summary>
    /// Triple DES (ECB, PKCS7) over base64 text; with hashing, the key is the MD5 of the key text.
    /// </summary>
    public static class EncDec
    {
        public static string Decrypt(string cipherText, bool useHashing, string key)
        {
            // Invalid base64 throws FormatException. A wrong key usually surfaces as a
            // CryptographicException when the PKCS7 padding check fails.
            var cipherBytes = Convert.FromBase64String(cipherText);
            using (var tripleDes = new TripleDESCryptoServiceProvider { Key = GetKey(useHashing, key), Mode = CipherMode.ECB, Padding = PaddingMode.PKCS7 })
            using (var decryptor = tripleDes.CreateDecryptor())
            {
                return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(cipherBytes, 0, cipherBytes.Length));
            }
        }

        private static byte[] GetKey(bool useHashing, string key)
        {
            if (!useHashing)
            {
                // Triple DES accepts only 16- or 24-byte keys, so without hashing the key text
                // must encode to exactly one of those lengths. Hashing always gives 16 bytes.
                return Encoding.UTF8.GetBytes(key);
            }

            using (var md5 = new MD5CryptoServiceProvider())
            {
                return md5.ComputeHash(Encoding.UTF8.GetBytes(key));
            }
        }
    }
}
