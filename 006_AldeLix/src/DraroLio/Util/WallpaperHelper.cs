using System.Runtime.InteropServices;

namespace AldeLix.DraroLio.Util
{
    public static class WallpaperHelper
    {
        private const int SPI_SETDESKWALLPAPER = 0x0014;
        private const int SPIF_SENDCHANGE = 0x02;

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool SystemParametersInfo(int uiAction, int uiParam, string pvParam, int fWinIni);

        /// <summary>
        /// Has Windows draw the desktop's wallpaper again (a null path keeps the current picture).
        /// </summary>
        public static void Update()
        {
            SystemParametersInfo(SPI_SETDESKWALLPAPER, 0, null, SPIF_SENDCHANGE);
        }
    }
}
