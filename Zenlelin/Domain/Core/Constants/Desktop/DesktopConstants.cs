namespace Zenlelin.Domain.Core.Constants.Desktop
{
    /// <summary>
    /// Constants of the desktop machine: the client and its service.
    /// </summary>
    public static class DesktopConstants
    {
        public const string DesktopClientName = "AldeLix";
        public const string ClientRegistryKey = @"SOFTWARE\Bravavan Technologies\zenlelin-client";
        public const string ClientPathRegistryValueName = "ClientPath";
        public const string CurrentVersionRegistryKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        public const string CurrentBuildNumber = "CurrentBuildNumber";
        public const string GetVideoControllerQuery = "SELECT * FROM Win32_VideoController";
        public const string GetOsNameQuery = "SELECT Caption FROM Win32_OperatingSystem";
        public const string CategoryNameRaw = "Memory";
        public const string CounterNameRaw = "Available MBytes";
        public const string CategoryNameCpu = "Processor";
        public const string CounterNameCpu = "% Processor Time";
        public const string InstanceNameCpu = "_Total";
        public const long OneMegabyteInBytes = 1024 * 1024;
        public const int Milliseconds1000 = 1000;
        /// <summary>
        /// A UDP socket "connected" here sends nothing; it only makes the system pick the outgoing interface.
        /// </summary>
        public const string DefaultSocketHost = "8.8.8.8";
        public const int DefaultSocketPort = 65530;
        public const string DefaultIpAddress = "127.0.0.1";
    }
}
