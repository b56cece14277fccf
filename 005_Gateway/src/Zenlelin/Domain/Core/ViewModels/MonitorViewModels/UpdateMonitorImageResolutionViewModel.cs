namespace Zenlelin.Domain.Core.ViewModels.MonitorViewModels
{
    /// <summary>
    /// The snapshot resolution of a monitor.
    /// </summary>
    public class UpdateMonitorImageResolutionViewModel
    {
    }
}
