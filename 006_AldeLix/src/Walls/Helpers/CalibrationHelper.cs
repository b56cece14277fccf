using System.Reflection;
using log4net;

namespace AldeLix.Walls.Helpers
{
    /// <summary>
    /// The background a wall shows while it is calibrated; the calibration pictures are not in the code, so only logged.
    /// </summary>
    public static class CalibrationHelper
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static void SetBackgroundImage(bool isCalibrated, int? wallIndex, bool isWall = true)
        {
            _logger.Info($"Wall {wallIndex}: calibrated {isCalibrated}, wall background {isWall}");
        }
    }
}
