namespace AldeLix.Constants
{
    /// <summary>
    /// Placeholders in the adb command templates and words looked for in adb's answers.
    /// </summary>
    public static class AdbTemplates
    {
        public const string IpAddress = "{ip}";
        public const string Device = "{device}";
        public const string DeviceKey = "{deviceKey}";
        public const string Apk = "{apk}";
        public const string FillIpHere = "FILL_IP_HERE";
        public const string MapTag = "</map>";
        public const string AlreadyConnected = "already connected";
        public const string Connected = "connected";
        public const string Success = "Success";
        public const string VersionName = "versionName";
    }
}
