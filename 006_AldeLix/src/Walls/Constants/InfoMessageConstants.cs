/*
 * Log texts that mark the start and the end of registry operations on presets, extended and
 * monitor groups, and monitors.
 */
namespace AldeLix.Walls.Constants
{
    public static class InfoMessageConstants
    {
        /// <summary>
        /// Each Started text pairs with the Finished text of the same operation. A Started with no
        /// matching Finished in a log shows where the operation stopped.
        /// </summary>
        public const string SavePresetStarted = "Saving the preset started";
        public const string SavePresetFinished = "Saving the preset finished";
        public const string SaveExtendedGroupStarted = "Saving the extended group started";
        public const string SaveExtendedGroupFinished = "Saving the extended group finished";
        public const string SaveMonitorGroupsStarted = "Saving the monitor groups started";
        public const string SaveMonitorGroupsFinished = "Saving the monitor groups finished";
        public const string GetMonitorsFromRegistryStarted = "Reading the monitors from the registry started";
        public const string GetMonitorsFromRegistryFinished = "Reading the monitors from the registry finished";
    }
}
