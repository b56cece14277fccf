namespace Zenlelin.Domain.Core.ViewModels.MonitorViewModels
{
    /// <summary>
    /// The snapshot resolution of a monitor.
    /// </summary>
    public class UpdateMonitorImageResolutionViewModel
    {
        public string PhysicalAddress { get; set; }

        public string MonitorHandler { get; set; }

        public int ImageResolutionWidth { get; set; }

        public int ImageResolutionHeight { get; set; }
    }
}
