using System.Linq;
using AldeLix.Walls.Interfaces;
using AldeLix.Walls.Managers;

namespace AldeLix.DraroLio.Util
{
    /// <summary>
    /// Names a monitor for good, apart from the display it is plugged into: "hardware id\device id".
    /// </summary>
    public static class IdentifyScreens
    {
        public static string GetUniqueIdByScreenName(string screenName)
        {
            var monitor = ScreenManager.ScreenManager.MonitorsInfo.FirstOrDefault(m => m.Device_Name.StartsWith(screenName + "\\"));
            return monitor == null ? screenName : monitor.Hardware_ID + "\\" + monitor.Device_ID;
        }

        public static string GetScreenNameByUniqueId(string uniqueId)
        {
            var monitor = ScreenManager.ScreenManager.MonitorsInfo.FirstOrDefault(m => m.Hardware_ID + "\\" + m.Device_ID == uniqueId);
            return monitor == null ? uniqueId : monitor.Device_Name.Substring(0, monitor.Device_Name.LastIndexOf('\\'));
        }

        /// <summary>
        /// The address of the remote (spacedesk) client showing the screen; none for a monitor plugged into the machine.
        /// </summary>
        public static string GetClientIpByScreenName(string screenName)
        {
            return (WallsSettingsManager.GetRegistryService() as ISpaceWallRegistryService)?.GetClientIpByDisplayName(screenName);
        }
    }
}
