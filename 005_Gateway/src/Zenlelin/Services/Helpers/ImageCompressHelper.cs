using System.Drawing.Imaging;
using System.Linq;

namespace Zenlelin.Services.Helpers
{
    /// <summary>
    /// Image encoders.
    /// </summary>
    public static class ImageCompressHelper
    {
        /// <summary>
        /// The installed encoder of the format, or null.
        /// </summary>
        public static ImageCodecInfo GetEncoder(ImageFormat format)
        {
            return ImageCodecInfo.GetImageEncoders().FirstOrDefault(codec => codec.FormatID == format.Guid);
        }
    }
}
