// Stand-in for the GoogleAuthenticator package (not served here): checks a time-based one-time PIN (RFC 6238: SHA-1,
// 6 digits, 30-second steps) with Otp.NET. The secret is the account key's UTF-8 bytes, or its Base32 decoding when
// secretIsBase32; PINs of the last and next five minutes pass, for clocks that drift. The setup code for an
// authenticator app is the key in Base32 and an otpauth:// link drawn as a QR code (PNG data URL) with QRCoder.
using System;
using System.Text;
using OtpNet;
using QRCoder;

namespace Google.Authenticator
{
    public class TwoFactorAuthenticator
    {
        private static readonly TimeSpan DefaultClockDriftTolerance = TimeSpan.FromMinutes(5);

        public SetupCode GenerateSetupCode(string issuer, string accountTitleNoSpaces, string accountSecretKey, bool secretIsBase32, int QRPixelsPerModule = 3)
        {
            var key = secretIsBase32 ? Base32Encoding.ToBytes(accountSecretKey) : Encoding.UTF8.GetBytes(accountSecretKey);
            var manualEntryKey = Base32Encoding.ToString(key).TrimEnd('=');
            var link = $"otpauth://totp/{Uri.EscapeDataString(issuer)}:{Uri.EscapeDataString(accountTitleNoSpaces)}?secret={manualEntryKey}&issuer={Uri.EscapeDataString(issuer)}";
            using (var generator = new QRCodeGenerator())
            using (var data = generator.CreateQrCode(link, QRCodeGenerator.ECCLevel.M))
            {
                var png = new PngByteQRCode(data).GetGraphic(QRPixelsPerModule);
                return new SetupCode
                {
                    Account = accountTitleNoSpaces,
                    ManualEntryKey = manualEntryKey,
                    QrCodeSetupImageUrl = "data:image/png;base64," + Convert.ToBase64String(png)
                };
            }
        }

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

    public class SetupCode
    {
        public string Account { get; set; }

        public string ManualEntryKey { get; set; }

        public string QrCodeSetupImageUrl { get; set; }
    }
}
