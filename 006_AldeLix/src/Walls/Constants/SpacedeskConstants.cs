/*
 * Registry paths, value names and flag values used to detect the spacedesk driver and to read or
 * set its video-wall state.
 */
namespace AldeLix.Walls.Constants
{
    /// <summary>
    /// Registry keys and values of the spacedesk driver: one subkey per monitor and per wall under BaseSettingsKey.
    /// </summary>
    public static class SpacedeskConstants
    {
        /// <summary>
        /// WallsSettingsManager treats the driver as installed when this key can be opened under
        /// HKEY_LOCAL_MACHINE.
        /// </summary>
        public const string ServiceKey = @"SYSTEM\CurrentControlSet\Services\spacedeskService\Parameters";
        public const string BaseSettingsKey = @"SOFTWARE\spacedesk\VideoWall\Monitors";
        public const string ConnectorsAdapter0Key = @"SOFTWARE\spacedesk\VideoWall\Connectors\Adapter0";
        public const string VolatileSubKey = "Volatile";
        public const string WallName = "Wall";
        public const string WallInfo = "WallInfo";
        public const string VideoPresentTargetKey = "VideoPresentTargetID";
        public const string VideoWallEnabled = "VideoWallEnabled";
        /// <summary>
        /// The enabled, settings-set and connected flags are all compared against, or set to, 1.
        /// </summary>
        public const int VideoWallEnabledIndicator = 1;
        public const string DisplaySettingsWasSet = "DisplaySettingsWasSet";
        public const int DisplaySettingsWasSetIndicator = 1;
        public const string ConnectionCloseDelay = "ConnectionCloseDelay";
        public const int MonitorConnectedIndicator = 1;
    }
}
