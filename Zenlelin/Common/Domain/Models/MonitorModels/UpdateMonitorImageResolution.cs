namespace Zenlelin.Common.Domain.Models.MonitorModels
{
    /// <summary>
    /// The snapshot size asked for one screen.
    /// </summary>
    public class UpdateMonitorImageResolution
    {
        public string ScreenId { get; set; }

        public int ImageResolutionWidth { get; set; }

        public int ImageResolutionHeight { get; set; }
    }
}
