using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using AldeLix.Helpers;

namespace DisplayDevInformation
{
    /// <summary>
    /// The monitors attached to the machine's displays, one entry per monitor of a display, as Windows lists them
    /// (its display devices). Without them (Mono) they come from the screens WinForms reports, each display named as
    /// the client names it (up to a space or NUL), under one fixed id each.
    /// </summary>
    public class DisplayDevInformation
    {
        public DisplayDevInformation()
        {
            try
            {
                AllMonitors = ConnectedMonitorsHelper.GetMonitors().Select(monitor => new MONITOR_INFORMATION
                {
                    Device_Name = monitor.DeviceName,
                    Device_ID = string.Join("\\", monitor.DeviceID.Split('\\').Skip(2)),
                    Device_String = monitor.DeviceString,
                    Hardware_ID = string.Join("\\", monitor.DeviceID.Split('\\').Take(2)),
                    Registry_Key = monitor.DeviceKey
                }).ToList();
            }
            catch (Exception e) when (e is EntryPointNotFoundException || e is DllNotFoundException)
            {
                AllMonitors = Screen.AllScreens.Select((screen, index) => new MONITOR_INFORMATION
                {
                    Device_Name = DisplayName(screen) + "\\Monitor0",
                    Device_ID = "MONITOR" + index,
                    Device_String = DisplayName(screen),
                    Hardware_ID = "MONITOR\\Default_Monitor",
                    Registry_Key = string.Empty
                }).ToList();
            }
        }

        public List<MONITOR_INFORMATION> AllMonitors { get; }

        public static string DisplayName(Screen screen) => screen.DeviceName.Split(' ', '\0')[0];

        public class MONITOR_INFORMATION
        {
            public string Device_Name { get; set; }
            public string Device_ID { get; set; }
            public string Device_String { get; set; }
            public string Hardware_ID { get; set; }
            public string Registry_Key { get; set; }
        }
    }
}
