using System.Drawing;
using AldeLix.Forms;

namespace AldeLix.Walls.Forms
{
    /// <summary>
    /// The identification overlay of one wall display: its index and client IP.
    /// </summary>
    public class WallSplashNameId : SplashNameId
    {
        public WallSplashNameId(string clientIp, string index, Rectangle bounds) : base(index, index, bounds, clientIp, false)
        {
        }
    }
}
