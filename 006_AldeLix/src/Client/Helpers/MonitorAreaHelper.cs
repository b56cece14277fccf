using System.Drawing;

namespace Client.Helpers
{
    public class MonitorAreaHelper
    {
        /// <summary>
        /// Width and height arrive as text; int.Parse throws on null, empty or non-numeric values.
        /// </summary>
        public static Rectangle CreateRectangle(int x, int y, string width, string height)
        {
            return new Rectangle(x, y, int.Parse(width), int.Parse(height));
        }
    }
}
