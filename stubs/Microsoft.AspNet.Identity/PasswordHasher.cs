// Stand-in for Microsoft.AspNet.Identity.Core's PasswordHasher (not served here): the Identity v2 hash format,
// base64 of 0x00 | 16-byte salt | 32-byte PBKDF2 (HMAC-SHA1, 1000 iterations) subkey.
using System;
using System.Security.Cryptography;

namespace Microsoft.AspNet.Identity
{
    public enum PasswordVerificationResult
    {
        Failed = 0,
        Success = 1
    }

    public class PasswordHasher
    {
        private const int SaltSize = 16;
        private const int SubkeySize = 32;
        private const int Iterations = 1000;

        public virtual string HashPassword(string password)
        {
            if (password == null)
            {
                throw new ArgumentNullException(nameof(password));
            }

            var output = new byte[1 + SaltSize + SubkeySize];
            using (var deriveBytes = new Rfc2898DeriveBytes(password, SaltSize, Iterations))
            {
                Buffer.BlockCopy(deriveBytes.Salt, 0, output, 1, SaltSize);
                Buffer.BlockCopy(deriveBytes.GetBytes(SubkeySize), 0, output, 1 + SaltSize, SubkeySize);
            }

            return Convert.ToBase64String(output);
        }

        public virtual PasswordVerificationResult VerifyHashedPassword(string hashedPassword, string providedPassword)
        {
            if (providedPassword == null)
            {
                throw new ArgumentNullException(nameof(providedPassword));
            }

            byte[] stored;
            try
            {
                stored = hashedPassword == null ? null : Convert.FromBase64String(hashedPassword);
            }
            catch (FormatException)
            {
                return PasswordVerificationResult.Failed;
            }

            if (stored == null || stored.Length != 1 + SaltSize + SubkeySize || stored[0] != 0)
            {
                return PasswordVerificationResult.Failed;
            }

            var salt = new byte[SaltSize];
            Buffer.BlockCopy(stored, 1, salt, 0, SaltSize);
            byte[] subkey;
            using (var deriveBytes = new Rfc2898DeriveBytes(providedPassword, salt, Iterations))
            {
                subkey = deriveBytes.GetBytes(SubkeySize);
            }

            var difference = 0;
            for (var i = 0; i < SubkeySize; i++)
            {
                difference |= subkey[i] ^ stored[1 + SaltSize + i];
            }

            return difference == 0 ? PasswordVerificationResult.Success : PasswordVerificationResult.Failed;
        }
    }
}
