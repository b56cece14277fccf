namespace Zenlelin.Common.Domain.Models.WallsModels
{
    /// <summary>
    /// Picture settings of one monitor of a video wall.
    /// </summary>
    public class MonitorAdjustment
    {
        public string MonitorHandler { get; set; }

        public int? Brightness { get; set; }

        public int? Contrast { get; set; }
    }
}
