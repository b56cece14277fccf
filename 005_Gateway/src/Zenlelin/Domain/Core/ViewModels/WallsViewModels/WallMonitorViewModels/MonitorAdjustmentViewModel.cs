using Zenlelin.Common.Domain.Models.WallsModels;

namespace Zenlelin.Domain.Core.ViewModels.WallsViewModels.WallMonitorViewModels
{
    /// <summary>
    /// A monitor's adjustment in a video wall, as the client applies it (MonitorAdjustment).
    /// </summary>
    public class MonitorAdjustmentViewModel : MonitorAdjustment
    {
    }
}
