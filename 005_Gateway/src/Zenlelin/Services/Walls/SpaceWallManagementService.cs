/*
 * Forwards monitor adjustment and wall calibration requests to the client of the machine with the
 * given physical address, passing each view model unchanged. Neither call sends the current user's
 * id, so nothing in these commands lets a client answer be routed back to a user.
 */
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR;
using Zenlelin.Domain.Core.ViewModels.WallsViewModels.WallMonitorViewModels;
using Zenlelin.Domain.Core.ViewModels.WallsViewModels.WallViewModels;
using Zenlelin.Infrastructure.Interfaces;
using Zenlelin.Services.Interfaces;
using Zenlelin.Services.Interfaces.Walls;

namespace Zenlelin.Services.Walls
{
    /// <summary>
    /// A spacedesk wall's monitor picture and calibration, applied by the machine's client.
    /// </summary>
    public class SpaceWallManagementService : MachineCommandService, ISpaceWallManagementService
    {
        public SpaceWallManagementService(IUnitOfWork unitOfWork, ICurrentUserDataService currentUser, IHubContext hubContext)
            : base(unitOfWork, currentUser, hubContext)
        {
        }

        public async Task AdjustMonitorAsync(string physicalAddress, MonitorAdjustmentViewModel monitorAdjustment) => await Machine(physicalAddress).ApplyMonitorAdjustment(monitorAdjustment);

        public async Task CalibrateWallAsync(string physicalAddress, WallCalibrationViewModel wallCalibration) => await Machine(physicalAddress).CalibrateWall(wallCalibration);
    }
}
