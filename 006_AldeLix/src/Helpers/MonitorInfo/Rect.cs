using System.Runtime.InteropServices;

namespace AldeLix.Helpers.MonitorInfo
{
    /// <summary>
    /// A monitor's rectangle as the Windows shell returns it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Rect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}
