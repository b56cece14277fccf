/*
 * SignalR matches invocations and handlers by these strings, so each value must equal the name
 * used at the other end of the connection. Changing a value breaks that call unless both ends
 * change, whereas renaming a C# member does no harm. Members are sorted by name, and the
 * Adb-prefixed entries come first as one group.
 */
namespace Zenlelin.Domain.Core.Constants
{
    /// <summary>
    /// Names of the GatewayHub methods and of the events the hub raises on desktop clients.
    /// </summary>
    public static class SignalRApiConstants
    {
        public const string ActivateLicenseFile = "ActivateLicenseFile";
        public const string AdbCheckDeviceAvailable = "AdbCheckDeviceAvailable";
        public const string AdbConnectDevice = "AdbConnectDevice";
        public const string AdbDisconnectDevice = "AdbDisconnectDevice";
        public const string AdbEnableWirelessAccess = "AdbEnableWirelessAccess";
        public const string AdbGetClientInfo = "AdbGetClientInfo";
        public const string AdbGetConnectedDevices = "AdbGetConnectedDevices";
        public const string AdbGetLocalIpAddress = "AdbGetLocalIpAddress";
        public const string AdbGetSpacedeskConfiguration = "AdbGetSpacedeskConfiguration";
        public const string AdbGetSpacedeskStatus = "AdbGetSpacedeskStatus";
        public const string AdbRebootDevice = "AdbRebootDevice";
        public const string AdbReconnectDevice = "AdbReconnectDevice";
        public const string AdbRemoveDeviceKeysDuplicates = "AdbRemoveDeviceKeysDuplicates";
        public const string AdbRestartSpacedesk = "AdbRestartSpacedesk";
        public const string AdbStartSpacedesk = "AdbStartSpacedesk";
        public const string AdbStopSpacedesk = "AdbStopSpacedesk";
        /// <summary>
        /// AdbUpdateDefault…, AdbUpdateMultiple…, AdbUpdateSpacedeskConfiguration and its
        /// ForAllDevices form are four distinct wire names.
        /// </summary>
        public const string AdbUpdateDefaultSpacedeskConfiguration = "AdbUpdateDefaultSpacedeskConfiguration";
        public const string AdbUpdateMultipleSpacedeskConfiguration = "AdbUpdateMultipleSpacedeskConfiguration";
        public const string AdbUpdateSpacedesk = "AdbUpdateSpacedesk";
        public const string AdbUpdateSpacedeskConfiguration = "AdbUpdateSpacedeskConfiguration";
        public const string AdbUpdateSpacedeskConfigurationForAllDevices = "AdbUpdateSpacedeskConfigurationForAllDevices";
        public const string ApplyMonitorAdjustment = "ApplyMonitorAdjustment";
        public const string ApplyPresetOnMachine = "ApplyPresetOnMachine";
        public const string CalibrateWall = "CalibrateWall";
        /// <summary>
        /// ChangeScreen and ChangeScreenImageResolution are separate names.
        /// ResetScreensImageResolution uses the plural "Screens".
        /// </summary>
        public const string ChangeScreen = "ChangeScreen";
        public const string ChangeScreenImageResolution = "ChangeScreenImageResolution";
        public const string CheckIfClientIsAbleForUsage = "CheckIfClientIsAbleForUsage";
        public const string CheckIfClientIsRunningAsAdmin = "CheckIfClientIsRunningAsAdmin";
        public const string CheckTokenAfterImportNewBackup = "CheckTokenAfterImportNewBackup";
        /// <summary>
        /// CleanMonitor and CleanMonitors differ only by the final s, so a slip between them
        /// reaches a different handler or none.
        /// </summary>
        public const string CleanMonitor = "CleanMonitor";
        public const string CleanMonitors = "CleanMonitors";
        public const string ConnectToDesktopForRemoteControl = "ConnectToDesktopForRemoteControl";
        /// <summary>
        /// DisableIdentifyScreens/EnableIdentifyScreens and
        /// TurnOffScreensIdentification/TurnOnScreensIdentification are two separate pairs. Each
        /// value reaches only the handler registered under it.
        /// </summary>
        public const string DisableIdentifyScreens = "DisableIdentifyScreens";
        public const string DownloadLogs = "DownloadLogs";
        public const string EnableIdentifyScreens = "EnableIdentifyScreens";
        /// <summary>
        /// FetchLocalData carries the Fetch prefix in both member and value, unlike GetMachineData
        /// and GetScheduleData.
        /// </summary>
        public const string FetchLocalData = "FetchLocalData";
        public const string GenerateOSBaseLicenseFile = "GenerateOSBaseLicenseFile";
        /// <summary>
        /// Member name and value differ: the wire name is "FetchMachineData", so a search for the
        /// wire name must look for the value.
        /// </summary>
        public const string GetMachineData = "FetchMachineData";
        /// <summary>
        /// Same pattern as GetMachineData; the value sent is "FetchScheduleData".
        /// </summary>
        public const string GetScheduleData = "FetchScheduleData";
        public const string HandlePlaylist = "HandlePlaylist";
        public const string PlaylistChanged = "PlaylistChanged";
        public const string ReadServerMessage = "ReadServerMessage";
        public const string RecognizeWallsApplication = "RecognizeWallsApplication";
        public const string RefreshPreset = "RefreshPreset";
        public const string RegisterToDesktopMachineGroup = "RegisterToDesktopMachineGroup";
        /// <summary>
        /// The client name appears here as a literal, so a change to
        /// DesktopConstants.DesktopClientName does not change this wire name.
        /// </summary>
        public const string RelaunchAldeLix = "RelaunchAldeLix";
        public const string ReloginDesktop = "ReloginDesktop";
        public const string RenameLocation = "RenameLocation";
        public const string Reset = "Reset";
        public const string ResetScreensImageResolution = "ResetScreensImageResolution";
        /// <summary>
        /// Names match whole, so Restart does not match RestartWithAdminRights, and Reset does not
        /// cover ResetScreensImageResolution.
        /// </summary>
        public const string Restart = "Restart";
        public const string RestartWithAdminRights = "RestartWithAdminRights";
        public const string ScheduleUpdated = "ScheduleUpdated";
        public const string SetClickEvent = "SetClickEvent";
        public const string SetCursorPosition = "SetCursorPosition";
        public const string SetKeyCode = "SetKeyCode";
        public const string SetMachineSchedule = "SetMachineSchedule";
        public const string SetRefreshRate = "SetRefreshRate";
        /// <summary>
        /// SetScrollEventHorizontal is a name of its own, not a variant chosen by an argument of
        /// SetScrollEvent.
        /// </summary>
        public const string SetScrollEvent = "SetScrollEvent";
        public const string SetScrollEventHorizontal = "SetScrollEventHorizontal";
        public const string SetTemporarySnapshotInterval = "SetTemporarySnapshotInterval";
        public const string ShowImageInSnapshot = "ShowImageInSnapshot";
        public const string ShutDown = "ShutDown";
        public const string StartPresetPackageCreation = "StartPresetPackageCreation";
        public const string StopAllContent = "StopAllContent";
        public const string StopContent = "StopContent";
        public const string TurnOffScreensIdentification = "TurnOffScreensIdentification";
        public const string TurnOnScreensIdentification = "TurnOnScreensIdentification";
        /// <summary>
        /// UpdateClient and UpdateToken share a prefix but are unrelated names.
        /// </summary>
        public const string UpdateClient = "UpdateClient";
        public const string UpdateToken = "UpdateToken";
    }
}
