/*
 * Forwards wall commands to the client of a machine, found by physical address, and relays the
 * client's boolean answers to a user by id. Requests that expect an answer send the current user's
 * id: the administrator check, the restart with administrator rights, the readiness check and the
 * reset. That id lets the reply reach the user through the matching notify method. Turning screen
 * identification on or off sends no id. The notify methods take the user id as an argument rather
 * than using UserId, so they can address the user whose id went out with the request.
 */
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR;
using Zenlelin.Infrastructure.Interfaces;
using Zenlelin.Services.Interfaces;
using Zenlelin.Services.Interfaces.Walls;

namespace Zenlelin.Services.Walls
{
    /// <summary>
    /// A wall machine's screen identification, its client's administrator rights, readiness and reset; the client's
    /// answers go to the asking user's web group.
    /// </summary>
    public class WallManagementService : MachineCommandService, IWallManagementService
    {
        public WallManagementService(IUnitOfWork unitOfWork, ICurrentUserDataService currentUser, IHubContext hubContext)
            : base(unitOfWork, currentUser, hubContext)
        {
        }

        public async Task TurnOnScreensIdentificationAsync(string physicalAddress) => await Machine(physicalAddress).TurnOnScreensIdentification();

        public async Task TurnOffScreensIdentificationAsync(string physicalAddress) => await Machine(physicalAddress).TurnOffScreensIdentification();

        public async Task RestartClientWithAdministratorRightsAsync(string physicalAddress) => await Machine(physicalAddress).RestartWithAdminRights(UserId);

        public async Task StartDesktopClientRightsRecognitionAsync(string physicalAddress) => await Machine(physicalAddress).CheckIfClientIsRunningAsAdmin(UserId);

        public async Task NotifyUserIsRunningAsAdminAsync(string userId, bool isRunningAsAdmin) => await User(userId).NotifyUserIsRunningAsAdmin(isRunningAsAdmin);

        public async Task NotifyUserIsClientRestartedAsync(string userId, bool isRestarted) => await User(userId).NotifyUserIsClientRestarted(isRestarted);

        public async Task StartDesktopClientReadyForUsageValidationAsync(string physicalAddress) => await Machine(physicalAddress).CheckIfClientIsAbleForUsage(UserId);

        public async Task NotifyUserIsClientReadyToUsageAsync(string userId, bool isContentRunning) => await User(userId).NotifyUserIsClientReadyToUsage(isContentRunning);

        public async Task ResetAsync(string physicalAddress) => await Machine(physicalAddress).Reset(UserId);
    }
}
