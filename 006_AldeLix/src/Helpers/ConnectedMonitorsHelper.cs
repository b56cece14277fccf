using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace AldeLix.Helpers
{
    /// <summary>
    /// The <c>cb</c> field must be set to the size of the <c>DISPLAY_DEVICE</c> structure
    ///  before calling <c>EnumDisplayDevices</c>.
    /// </summary>
    public class ConnectedMonitorsHelper
    {
        /// <summary>
        /// Receives information about the display device specified by the <c>iDevNum</c>
        /// the state flags of that devise and the attached desktop name.
        /// </summary>
        /// <param name="lpDevice">Device name</param>
        /// <param name="iDevNum">Device index</param>
        /// <param name="lpDisplayDevice">
        /// A pointer to a <c>DISPLAY_DEVICE</c> structure to receive information about the display
        /// device specified by <c>iDevNum</c>.
        /// </param>
        /// <param name="dwFlags">Reserved. Must be zero.</param>
        /// <returns></returns>
        [DllImport("user32.dll")]
        private static extern bool EnumDisplayDevices(string lpDevice, uint iDevNum, ref DISPLAY_DEVICE lpDisplayDevice, uint dwFlags);  

        /// <summary>
        /// Mirrors the Win32 DISPLAY_DEVICE layout with the default ANSI charset: 4 + 32 + 128 + 4
        /// + 128 + 128 = 424 bytes, the value cb receives.
        /// </summary>
        public struct DISPLAY_DEVICE
        {
            [MarshalAs(UnmanagedType.U4)] public Int32 cb;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;

            [MarshalAs(UnmanagedType.U4)] public DisplayDeviceStateFlags StateFlags;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceID;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
        };

        [Flags]
        public enum DisplayDeviceStateFlags
        {
            /// <summary>The device is part of the desktop.</summary>
            AttachedToDesktop = 0x1,

            MultiDriver = 0x2,

            /// <summary>The primary desktop is on the device.</summary>
            PrimaryDevice = 0x4,

            /// <summary>Represents a pseudo device used to mirror application drawing for remoting or other purposes.</summary>
            MirroringDriver = 0x8,

            /// <summary>The device is VGA compatible.</summary>
            VGACompatible = 0x10,

            /// <summary>The device is removable; it cannot be the primary display.</summary>
            Removable = 0x20,

            /// <summary>The device has more display modes than its output devices support.</summary>
            ModesPruned = 0x8000000,

            Remote = 0x4000000,

            Disconnect = 0x2000000
        }        

        /// <summary>
        /// The monitors of the adapters attached to the desktop, as Windows lists them: DeviceName "\\.\DISPLAY1\Monitor0",
        /// DeviceID "MONITOR\hardware id\instance".
        /// </summary>
        public static List<DISPLAY_DEVICE> GetMonitors()
        {
            var monitors = new List<DISPLAY_DEVICE>();
            var adapter = new DISPLAY_DEVICE { cb = Marshal.SizeOf(typeof(DISPLAY_DEVICE)) };
            for (uint id = 0; EnumDisplayDevices(null, id, ref adapter, 0); id++)
            {
                var monitor = new DISPLAY_DEVICE { cb = adapter.cb };
                for (uint index = 0; adapter.StateFlags.HasFlag(DisplayDeviceStateFlags.AttachedToDesktop) && EnumDisplayDevices(adapter.DeviceName, index, ref monitor, 0); index++)
                {
                    monitors.Add(monitor);
                }
            }
            return monitors;
        }

        /// <summary>
        /// Finds the adapter named screenName and returns the DeviceID of its first monitor;
        /// screenID stays unchanged when no adapter matches or a call throws.
        /// </summary>
        public static void GetDeviceId(string screenName, ref string screenID)
        {
            var displayInformation = new DISPLAY_DEVICE();
            // EnumDisplayDevices reads cb to learn the structure size, so cb must be set before
            // every call.
            displayInformation.cb = Marshal.SizeOf(displayInformation);
            try
            {
                for (uint id = 0; EnumDisplayDevices(null, id, ref displayInformation, 0); id++)
                {
                    if (displayInformation.DeviceName == screenName)
                    {
                        // Only adapters attached to the desktop and not mirroring are resolved to
                        // their monitor. For any other adapter, screenID receives the adapter's
                        // own DeviceID.
                        if(displayInformation.StateFlags.HasFlag(DisplayDeviceStateFlags.AttachedToDesktop) && !displayInformation.StateFlags.HasFlag(DisplayDeviceStateFlags.MirroringDriver))
                        {
                            displayInformation.cb = Marshal.SizeOf(displayInformation);
                            // Passing the adapter name with index 0 overwrites the structure with
                            // the first monitor on that adapter, so DeviceID becomes the monitor's
                            // id.
                            EnumDisplayDevices(displayInformation.DeviceName, 0, ref displayInformation, 0);
                        }

                        displayInformation.cb = Marshal.SizeOf(displayInformation);
                        screenID = displayInformation.DeviceID;

                        break;
                    }
                }
            }
            catch (Exception exception)
            {
                Console.WriteLine(exception.ToString() ?? "");
            }
        }

        /// <summary>
        /// Reverse lookup: finds the attached adapter whose first monitor has DeviceID screenID,
        /// and returns that adapter's name.
        /// </summary>
        public static void GetScreenName(string screenID, ref string screenName)
        {
            var displayInformation = new DISPLAY_DEVICE();
            displayInformation.cb = Marshal.SizeOf(displayInformation);
            try
            {
                for (uint id = 0; EnumDisplayDevices(null, id, ref displayInformation, 0); id++)
                {
                    if (displayInformation.StateFlags.HasFlag(DisplayDeviceStateFlags.AttachedToDesktop) && !displayInformation.StateFlags.HasFlag(DisplayDeviceStateFlags.MirroringDriver))
                    {
                        displayInformation.cb = Marshal.SizeOf(displayInformation);
                        // This call replaces the adapter data with the monitor's data, so the
                        // adapter's name is kept first.
                        var adapterName = displayInformation.DeviceName;
                        EnumDisplayDevices(displayInformation.DeviceName, 0, ref displayInformation, 0);

                        if(displayInformation.DeviceID == screenID)
                        {
                            screenName = adapterName;
                            break;
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                Console.WriteLine(exception.ToString() ?? "");
            }
        }
    }
}
