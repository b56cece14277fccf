/*
 * Declares the Windows shell IDesktopWallpaper COM interface so managed code can read and set
 * per-monitor wallpapers, background color, position and slideshow settings, and enable or disable
 * the background. Monitors are addressed by device path strings, fetched by index from
 * GetMonitorDevicePathAt for indexes below GetMonitorDevicePathCount.
 */
using MonitorInfo = AldeLix.Helpers.MonitorInfo;
using System;
using System.Runtime.InteropServices;

namespace AldeLix.Walls.WinApi.Interfaces
{
        /// <summary>
        /// The interface derives from IUnknown only, so calls bind by vtable position; members must
        /// keep this order, with none added or removed between them.
        /// </summary>
        [ComImport]
        [Guid("B92B56A9-8B55-4E14-9A89-0199BBB6F93B")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface IDesktopWallpaper
        {
            void SetWallpaper([MarshalAs(UnmanagedType.LPWStr)] string monitorID, [MarshalAs(UnmanagedType.LPWStr)] string wallpaper);

            [return: MarshalAs(UnmanagedType.LPWStr)]
            string GetWallpaper([MarshalAs(UnmanagedType.LPWStr)] string monitorID);

            [return: MarshalAs(UnmanagedType.LPWStr)]
            string GetMonitorDevicePathAt(uint monitorIndex);

            [return: MarshalAs(UnmanagedType.U4)]
            uint GetMonitorDevicePathCount();

            /// <summary>
            /// The rectangle is marshalled as a MonitorInfo.Rect struct, so that type's layout must
            /// match the native rectangle.
            /// </summary>
            [return: MarshalAs(UnmanagedType.Struct)]
            MonitorInfo.Rect GetMonitorRECT([MarshalAs(UnmanagedType.LPWStr)] string monitorID);

            void SetBackgroundColor([MarshalAs(UnmanagedType.U4)] uint color);

            [return: MarshalAs(UnmanagedType.U4)]
            uint GetBackgroundColor();

            void SetPosition([MarshalAs(UnmanagedType.I4)] int position);

            [return: MarshalAs(UnmanagedType.I4)]
            int GetPosition();

            void SetSlideshow(IntPtr items);

            IntPtr GetSlideshow();

            void SetSlideshowOptions([MarshalAs(UnmanagedType.U4)] uint options, uint slideshowTick);

            void GetSlideshowOptions(out uint options, out uint slideshowTick);

            void AdvanceSlideshow([MarshalAs(UnmanagedType.LPWStr)] string monitorID, [MarshalAs(UnmanagedType.I4)] int direction);

            [return: MarshalAs(UnmanagedType.U4)]
            uint GetStatus();

            void Enable([MarshalAs(UnmanagedType.Bool)] bool enable);
        }
}
