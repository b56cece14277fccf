using System.Runtime.InteropServices;
using System.Text;

namespace AldeLix.DraroLio.Util
{
    public static class WallpaperHelper
    {
        private const int SPI_SETDESKWALLPAPER = 0x0014;
        private const int SPI_GETDESKWALLPAPER = 0x0073;
        private const int SPIF_SENDCHANGE = 0x02;

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool SystemParametersInfo(int uiAction, int uiParam, string pvParam, int fWinIni);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool SystemParametersInfo(int uiAction, int uiParam, StringBuilder pvParam, int fWinIni);

        public static string Get()
        {
            var path = new StringBuilder(260);
            SystemParametersInfo(SPI_GETDESKWALLPAPER, path.Capacity, path, 0);
            return path.ToString();
        }

        public static void Set(string path)
        {
            SystemParametersInfo(SPI_SETDESKWALLPAPER, 0, path, SPIF_SENDCHANGE);
        }

        /// <summary>
        /// Has Windows draw the desktop's wallpaper again (a null path keeps the current picture).
        /// </summary>
        public static void Update()
        {
            Set(null);
        }
    }
}
