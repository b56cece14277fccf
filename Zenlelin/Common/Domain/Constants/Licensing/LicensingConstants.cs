namespace Zenlelin.Common.Domain.Constants.Licensing
{
    /// <summary>
    /// Where licences are kept and the key their records are encrypted with.
    /// </summary>
    public static class LicensingConstants
    {
        /// <summary>
        /// HKLM key of the licences: a subkey per software type holds its licence record (value
        /// <see cref="LicenseRecordValueName"/>); the key itself holds the evaluation record.
        /// </summary>
        public const string LicenseRegistryKey = @"SOFTWARE\Bravavan Technologies\zenlelin-licensing";

        public const string LicenseRecordValueName = "License";

        public const string EvaluationRecordValueName = "ExpirationDate";

        public const string EncDecRenmeMexSecretKey = "zenlelin-renmemex-licensing";
    }
}
