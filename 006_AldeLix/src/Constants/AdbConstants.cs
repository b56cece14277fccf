/*
 * Constants for driving an Android device over adb: the local tool folder and files, the adb
 * command lines, an XML tag for the app's configuration, and a retry limit. The command strings
 * carry named placeholders in braces ({ip}, {device}, {apk}, {deviceKey}). These are not
 * positional format items, so they must be replaced as text; passing these strings to
 * string.Format throws FormatException.
 */
namespace AldeLix.Constants
{
    public static class AdbConstants
    {
        public const string AdbFileName = @"adb\";
        public const string AdbExeFileName = "adb.exe";
        public const string AdbZipFileName = "adb.zip";
        public const string AdbInstallationFileName = ".";
        public const string ConfigFileName = "spacedesk.xml";
        public const string SpacedeskApkFile = @"adb\spacedesk.apk";
        public const string LatestAdbToolUrl = "https://dl.google.com/android/repository/platform-tools-latest-windows.zip";
        public const string LatestAdbToolReserveUrl = "https://dl.google.com/android/repository/platform-tools_r34.0.5-windows.zip";
        public const int OEMUnitedStatesIBMCodePage = 437;
        public const int MaxAttemptsToUpdateSpacedesk = 3;
        public const string AdbDevicesCommand = "devices";
        public const string AdbConnectCommand = "connect {ip}";
        public const string AdbDisconnectCommand = "disconnect {ip}";
        public const string AdbEnableTcpCommand = "-s {device} tcpip 5555";
        public const string AdbRootCommand = "-s {ip} root";
        public const string RebootDeviceCommand = "-s {ip} reboot";
        public const string StartSpacedeskCommand = "-s {ip} shell am start -n ph.spacedesk.beta/.MainActivity";
        public const string StopSpacedeskCommand = "-s {ip} shell am force-stop ph.spacedesk.beta";
        public const string InstallApkCommand = "-s {ip} install -r {apk}";
        /// <summary>
        /// The pushed file's path repeats AdbFileName and ConfigFileName literally, so renaming
        /// either constant leaves this command pointing at the old path.
        /// </summary>
        public const string PushSpacedeskConfigurationCommand = @"-s {ip} push adb\spacedesk.xml /data/data/ph.spacedesk.beta/shared_prefs/";
        public const string PullSpacedeskConfigurationCommand = "-s {ip} shell cat /data/data/ph.spacedesk.beta/shared_prefs/spacedesk.xml";
        public const string GetSpacedeskStatus = "-s {ip} shell dumpsys package ph.spacedesk.beta";
        public const string AdbDeviceKeyTag = "<string name=\"deviceKey\">{deviceKey}</string>";
    }
}
