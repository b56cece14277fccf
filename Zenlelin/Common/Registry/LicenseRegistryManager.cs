using System;
using System.Globalization;
using Zenlelin.Common.Domain.Constants.Licensing;
using Zenlelin.Common.Domain.Enums.Licensing;
using Zenlelin.Common.Encryption;

namespace Zenlelin.Common.Registry
{
    /// <summary>
    /// Reads the licence and evaluation records from the registry (see <see cref="LicensingConstants"/>). A licence
    /// record decrypts to "version;expiration date (yyyy-MM-dd, may be empty);developer (true/false)", the evaluation
    /// record to its expiration date. Nothing here writes a record.
    /// </summary>
    public static class LicenseRegistryManager
    {
        private const string DateFormat = "yyyy-MM-dd";

        public static DateTime? GetLicenseExpirationDate(SoftwareTypes softwareType, LicenseExpirationTypes expirationType)
        {
            var date = expirationType == LicenseExpirationTypes.License
                ? GetLicenseRecordField(softwareType, 1)
                : DecryptOrNull(GetExpirationDateRegistryRecord());
            return DateTime.TryParseExact(date, DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var result)
                ? result
                : (DateTime?)null;
        }

        public static bool IsUserDeveloper(SoftwareTypes softwareType)
        {
            return bool.TryParse(GetLicenseRecordField(softwareType, 2), out var isDeveloper) && isDeveloper;
        }

        /// <summary>
        /// How many monitors the licence allows: its fourth field; no limit when the licence names none, and
        /// none when there is no licence.
        /// </summary>
        public static int? GetLicensedMonitorsCount(SoftwareTypes softwareType)
        {
            var fields = GetLicenseRecord(softwareType)?.Split(';');
            if (fields == null)
            {
                return 0;
            }
            return fields.Length > 3 && int.TryParse(fields[3], out var count) ? count : (int?)null;
        }

        /// <summary>
        /// A licence whose version is below the application's must carry the date it expires; one that does not was
        /// not issued as such.
        /// </summary>
        public static bool IsFakeLicense(DateTime? licenseExpirationDate, bool expired)
        {
            return expired && !licenseExpirationDate.HasValue;
        }

        /// <summary>
        /// The encrypted evaluation record, or null when there is none.
        /// </summary>
        public static string GetExpirationDateRegistryRecord()
        {
            return ReadValue(LicensingConstants.LicenseRegistryKey, LicensingConstants.EvaluationRecordValueName);
        }

        /// <summary>
        /// The decrypted licence record of the software type, or null when it has none or it does not decrypt.
        /// </summary>
        internal static string GetLicenseRecord(SoftwareTypes softwareType)
        {
            return DecryptOrNull(ReadValue(LicensingConstants.LicenseRegistryKey + "\\" + softwareType, LicensingConstants.LicenseRecordValueName));
        }

        internal static string DecryptOrNull(string record)
        {
            if (string.IsNullOrEmpty(record))
            {
                return null;
            }

            try
            {
                return EncDec.Decrypt(record, true, LicensingConstants.EncDecRenmeMexSecretKey);
            }
            catch (Exception ex) when (ex is FormatException || ex is System.Security.Cryptography.CryptographicException)
            {
                return null;
            }
        }

        private static string GetLicenseRecordField(SoftwareTypes softwareType, int index)
        {
            var fields = GetLicenseRecord(softwareType)?.Split(';');
            return fields != null && fields.Length > index ? fields[index] : null;
        }

        private static string ReadValue(string keyName, string valueName)
        {
            using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(keyName))
            {
                return key?.GetValue(valueName) as string;
            }
        }
    }
}
