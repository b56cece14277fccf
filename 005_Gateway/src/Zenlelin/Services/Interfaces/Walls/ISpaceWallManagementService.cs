/*
 * Both operations take a machine physical address and one view model, and return Task.
 */
using System.Threading.Tasks;
using Zenlelin.Domain.Core.ViewModels.WallsViewModels.WallMonitorViewModels;
using Zenlelin.Domain.Core.ViewModels.WallsViewModels.WallViewModels;

namespace Zenlelin.Services.Interfaces.Walls
{
    /// <summary>
    /// Spacedesk video walls.
    /// </summary>
    public interface ISpaceWallManagementService
    {
        Task AdjustMonitorAsync(string physicalAddress, MonitorAdjustmentViewModel monitorAdjustment);

        /// <summary>
        /// Has the same shape as AdjustMonitorAsync but takes a wall calibration model.
        /// </summary>
        Task CalibrateWallAsync(string physicalAddress, WallCalibrationViewModel wallCalibration);
    }
}
