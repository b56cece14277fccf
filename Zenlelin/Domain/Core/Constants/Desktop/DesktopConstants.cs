/*
 * Fixed names, texts, timings, registry paths, WMI queries and performance counter names for the
 * desktop client. ClientData reads the system-query entries.
 */
namespace Zenlelin.Domain.Core.Constants.Desktop
{
    /// <summary>
    /// Constants of the desktop machine: the client and its service.
    /// </summary>
    public static class DesktopConstants
    {
        /// <summary>
        /// Compared with Process.ProcessName, which omits the ".exe" extension.
        /// </summary>
        public const string DesktopClientName = "AldeLix";
        /// <summary>
        /// The "Global\" prefix puts the mutex in the machine-wide namespace, so it is seen across
        /// user sessions.
        /// </summary>
        public const string ClientMutexName = "Global\\AldeLixSingleInstance";
        /// <summary>
        /// Composite format string; {0} takes the version.
        /// </summary>
        public const string DesktopClientNameWithVersion = "AldeLix {0}";
        public const string LookingForGateway = "Looking for the Gateway";
        public const string PleaseWait = "Please wait...";
        public const string ConnectedToGateway = "Connected to the Gateway";
        public const string GatewayMessage = "Message from the Gateway";
        public const string Unauthorized = "Unauthorized";
        public const string OperationFailed = "Operation failed";
        public const string ErrorMessage = "Error";
        public const string RenmeMexServiceIsNotRunningMessage = "The RenmeMex service is not running";
        public const string NetworkComputerPath = "WinNT:";
        public const string SchemaClassName = "Computer";
        public const string OSBaseFolderName = "OSBase";
        /// <summary>
        /// A nonzero process exit code, which by convention signals failure.
        /// </summary>
        public const int ExitCode1 = 1;
        public const string GreenwareFolderName = "Bravavan Technologies";
        public const string ChromeLauncherFilesFolderName = "chrome-launcher-files";
        /// <summary>
        /// Starts the MutexName of the browser player (SelraRen); the screen id ends it.
        /// </summary>
        public const string FilePrefix = "SelraRen";
        /// <summary>
        /// In the client's data folder under ProgramData, which the service (another account) finds too: it runs an
        /// installer only from that folder.
        /// </summary>
        public static readonly string UpdateClientInstallerPath = System.IO.Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), GreenwareFolderName, "zenlelin-client", "AldeLixSetup.exe");
        public const int MaxLoopCountForFixBrowserProcess = 20;
        public const int MaxLoopCountForFixHandle = 20;
        public const int LoopDelayToFixBrowserProcess = 500;
        public const int WaitingForHandleTime = 500;
        public const int StartContentFreezingTime = 1000;
        public const int FreezeThreadTime = 1000;
        public const int FreezeBetweenStartingBigPpt = 5000;
        public const int FreezeBetweenStartingBigRealVNC = 5000;
        public const int FreezeThreadTimeToLoadChromeProcess = 3000;
        public const int FreezeThreadTimeToLoadEdgeProcess = 3000;
        public const int FreezeThreadTimeToRunExcel = 3000;
        public const int FreezeThreadTimeToRunMCL = 2000;
        public const int FreezeThreadTimeToRunPowerPoint = 3000;
        public const int FreezeThreadTimeToRunRealVNC = 3000;
        public const int FreezeThreadTimeToRunVLC = 2000;
        /// <summary>
        /// Unlike CurrentVersionRegistryKey, this path has no hive prefix. It must be opened from a
        /// hive key rather than passed to Registry.GetValue.
        /// </summary>
        public const string ClientRegistryKey = @"SOFTWARE\Bravavan Technologies\zenlelin-client";
        public const string ClientPathRegistryValueName = "ClientPath";
        /// <summary>
        /// A full path starting with the hive name, which is the form Registry.GetValue requires.
        /// </summary>
        public const string CurrentVersionRegistryKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        /// <summary>
        /// Value name read under CurrentVersionRegistryKey. GetOsName appends it after "OS Build"
        /// and appends the UBR value after a dot.
        /// </summary>
        public const string CurrentBuildNumber = "CurrentBuildNumber";
        /// <summary>
        /// GetVideoControllerInfo reads only Name and DriverVersion from these rows.
        /// </summary>
        public const string GetVideoControllerQuery = "SELECT * FROM Win32_VideoController";
        public const string GetOsNameQuery = "SELECT Caption FROM Win32_OperatingSystem";
        /// <summary>
        /// Memory/Available MBytes reports free physical memory in megabytes.
        /// </summary>
        public const string CategoryNameRaw = "Memory";
        public const string CounterNameRaw = "Available MBytes";
        /// <summary>
        /// The _Total instance covers all processors. GetCpuUsage samples it twice,
        /// Milliseconds1000 apart.
        /// </summary>
        public const string CategoryNameCpu = "Processor";
        public const string CounterNameCpu = "% Processor Time";
        public const string InstanceNameCpu = "_Total";
        /// <summary>
        /// 1024 * 1024 = 1,048,576, computed at compile time in int arithmetic before it is widened
        /// to long.
        /// </summary>
        public const long OneMegabyteInBytes = 1024 * 1024;
        /// <summary>
        /// Passed to Thread.Sleep in GetCpuUsage, so it counts milliseconds and sets the CPU
        /// sampling interval.
        /// </summary>
        public const int Milliseconds1000 = 1000;
        /// <summary>
        /// A UDP socket "connected" here sends nothing; it only makes the system pick the outgoing interface.
        /// </summary>
        public const string DefaultSocketHost = "8.8.8.8";
        public const int DefaultSocketPort = 65530;
        /// <summary>
        /// Returned by GetIpAddress when the socket connect fails.
        /// </summary>
        public const string DefaultIpAddress = "127.0.0.1";
    }
}
