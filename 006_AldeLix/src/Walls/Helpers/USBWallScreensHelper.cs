using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace AldeLix.Walls.Helpers
{
    /// <summary>
    /// The machine's screens: their Windows display number and their name as the USB driver maps it.
    /// </summary>
    public static class USBWallScreensHelper
    {
        public static IEnumerable<KeyValuePair<int, string>> ScreensList { get; private set; } = new List<KeyValuePair<int, string>>();

        public static void RetrieveScreens()
        {
            ScreensList = Screen.AllScreens.Select((screen, index) => new KeyValuePair<int, string>(index + 1, DisplayDevInformation.DisplayDevInformation.DisplayName(screen))).ToList();
        }
    }
}
