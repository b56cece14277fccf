// Stand-in for the WindowsDisplayAPI package (not served): the displays as WinForms reports them.
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace WindowsDisplayAPI
{
    public class Display
    {
        public string DisplayName { get; private set; }

        /// <summary>
        /// The display's device path; here its device name, as no driver path is known.
        /// </summary>
        public string DevicePath { get; private set; }

        public bool IsGDIPrimary { get; private set; }

        public static IEnumerable<Display> GetDisplays()
        {
            return Screen.AllScreens.Select(screen => new Display { DisplayName = screen.DeviceName, DevicePath = screen.DeviceName, IsGDIPrimary = screen.Primary }).ToList();
        }
    }
}
