// Stand-in for the GoogleAuthenticator package (not served here): checks a time-based one-time PIN (RFC 6238: SHA-1,
// 6 digits, 30-second steps) with Otp.NET. The secret is the account key's UTF-8 bytes, or its Base32 decoding when
// secretIsBase32; PINs of the last and next five minutes pass, for clocks that drift.
using System;
using System.Text;
using OtpNet;

namespace Google.Authenticator
{
    public class TwoFactorAuthenticator
    {
        private static readonly TimeSpan DefaultClockDriftTolerance = TimeSpan.FromMinutes(5);

        public bool ValidateTwoFactorPIN(string accountSecretKey, string twoFactorCodeFromClient, bool secretIsBase32)
        {
            if (string.IsNullOrEmpty(twoFactorCodeFromClient))
            {
                return false;
            }

            var key = secretIsBase32 ? Base32Encoding.ToBytes(accountSecretKey) : Encoding.UTF8.GetBytes(accountSecretKey);
            var steps = (int)(DefaultClockDriftTolerance.TotalSeconds / 30);
            return new Totp(key).VerifyTotp(twoFactorCodeFromClient, out _, new VerificationWindow(steps, steps));
        }
    }
}
