using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace AldeLix.Helpers.MonitorInfo
{
    /// <summary>
    /// A display's size in pixels against its size in the desktop's units.
    /// </summary>
    public static class MonitorInfoHelper
    {
        /// <summary>
        /// The display's pixel width over the given (desktop) width; 1 when the display is unknown.
        /// </summary>
        public static float GetScalingFactor(int width, string windowsName)
        {
            var bounds = GetBounds(windowsName);
            return bounds.IsEmpty || width == 0 ? 1 : (float)bounds.Width / width;
        }

        public static Rectangle GetBounds(string windowsName)
        {
            return Screen.AllScreens.FirstOrDefault(screen => DisplayDevInformation.DisplayDevInformation.DisplayName(screen) == windowsName)?.Bounds ?? Rectangle.Empty;
        }
    }
}
