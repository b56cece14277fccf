using System.Drawing.Imaging;
using System.IO;
using AldeLix.DraroLio.Util;
using AldeLix.Properties;

namespace AldeLix.Walls.Helpers
{
    /// <summary>
    /// The desktop a wall shows: the calibration picture as its wallpaper while the wall is calibrated, the wallpaper
    /// it had before once it is calibrated or is no wall any more.
    /// </summary>
    public static class CalibrationHelper
    {
        private static string _wallpaperBeforeCalibration;

        public static void SetBackgroundImage(bool isCalibrated, int? wallIndex, bool isWall = true)
        {
            if (isWall && !isCalibrated)
            {
                _wallpaperBeforeCalibration = _wallpaperBeforeCalibration ?? WallpaperHelper.Get();
                var picture = Path.Combine(Path.GetTempPath(), "CalibrateImg.png");
                Resources.CalibrateImg.Save(picture, ImageFormat.Png);
                WallpaperHelper.Set(picture);
            }
            else if (_wallpaperBeforeCalibration != null)
            {
                WallpaperHelper.Set(_wallpaperBeforeCalibration);
                _wallpaperBeforeCalibration = null;
            }
        }
    }
}
