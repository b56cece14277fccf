using Zenlelin.Domain.Core.Constants.Desktop;

namespace RenmeMex.Service
{
    /// <summary>
    /// Fixed values of the service: the address of its REST API (the desktop client calls the same one), the
    /// client's process and registry names, the answers and the system's shutdown program.
    /// </summary>
    public static class StaticData
    {
        public const string Uri = "http://127.0.0.1:8733/";
        public const string AldeLixProcessName = DesktopConstants.DesktopClientName;
        public const string ClientRegistryKey = DesktopConstants.ClientRegistryKey;
        public const string ClientPathRegistryValueName = DesktopConstants.ClientPathRegistryValueName;
        public const string OkResponse = "OK";
        public const string ShutDownExeName = "shutdown.exe";
        public const string RestartParameter = "/r /f /t 0";
        public const string ShutDownParameter = "/s /f /t 0";
        public const string TimeSpanFormat = @"hh\:mm";
    }
}
