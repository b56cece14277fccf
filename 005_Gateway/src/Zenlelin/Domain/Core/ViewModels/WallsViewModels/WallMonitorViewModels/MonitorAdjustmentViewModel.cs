namespace Zenlelin.Domain.Core.ViewModels.WallsViewModels.WallMonitorViewModels
{
    /// <summary>
    /// A monitor's adjustment in a video wall.
    /// </summary>
    public class MonitorAdjustmentViewModel
    {
    }
}
