using System;
using System.Globalization;
using Zenlelin.Common.Domain.Enums.Licensing;
using Zenlelin.Common.Encryption;
using Zenlelin.Common.Registry;

namespace Zenlelin.Common.Licensing
{
    /// <summary>
    /// Answers whether a product is licensed, how its licence's version stands to the application's, and how many
    /// evaluation days are left, from the records <see cref="LicenseRegistryManager"/> reads.
    /// </summary>
    public static class LicenseManager
    {
        /// <summary>
        /// The application's version: that of the shared library, which every part ships.
        /// </summary>
        public static Version ApplicationVersion => typeof(LicenseManager).Assembly.GetName().Version;

        public static bool IsLicensed(SoftwareTypes softwareType)
        {
            return GetLicenseVersion(softwareType) != null;
        }

        public static bool IsAppVersionLessThenLicenseVersion(SoftwareTypes softwareType)
        {
            var licenseVersion = GetLicenseVersion(softwareType);
            return licenseVersion != null && ApplicationVersion < licenseVersion;
        }

        public static bool IsLicenseVersionLessThenAppVersion(SoftwareTypes softwareType)
        {
            var licenseVersion = GetLicenseVersion(softwareType);
            return licenseVersion != null && licenseVersion < ApplicationVersion;
        }

        /// <summary>
        /// Days from today to the end of the evaluation period (zero or less once it is over), or null when there is
        /// no evaluation record or it does not decrypt with the key given.
        /// </summary>
        public static int? GetEvaluationDaysLeft(SoftwareTypes softwareType, string secretKey, bool useHashing)
        {
            var record = LicenseRegistryManager.GetExpirationDateRegistryRecord();
            if (string.IsNullOrEmpty(record))
            {
                return null;
            }

            try
            {
                var date = EncDec.Decrypt(record, useHashing, secretKey);
                return DateTime.TryParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var expiration)
                    ? (int)(expiration.Date - DateTime.Today).TotalDays
                    : (int?)null;
            }
            catch (Exception ex) when (ex is FormatException || ex is System.Security.Cryptography.CryptographicException)
            {
                return null;
            }
        }

        private static Version GetLicenseVersion(SoftwareTypes softwareType)
        {
            var fields = LicenseRegistryManager.GetLicenseRecord(softwareType)?.Split(';');
            return fields != null && Version.TryParse(fields[0], out var version) ? version : null;
        }
    }
}
