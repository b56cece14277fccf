/*
 * Fixed log texts for registry and device failures of the wall drivers.
 */
namespace AldeLix.Walls.Constants
{
    public static class ErrorMessageConstants
    {
        /// <summary>
        /// Holds a {0} placeholder meant for string.Format with the key path; the other texts are
        /// used as they are.
        /// </summary>
        public const string OpeningRegistryKeyError = "Registry key {0} could not be opened";
        public const string GetPresetError = "Reading the preset from the registry failed";
        public const string SavePresetError = "Saving the preset to the registry failed";
        public const string SaveExtendedGroupError = "Saving the extended group to the registry failed";
        public const string SaveMonitorGroupsError = "Saving the monitor groups to the registry failed";
        public const string GetMonitorsFromRegistryError = "Reading the monitors from the registry failed";
        public const string NoActiveDevices = "No active devices";
    }
}
