/*
 * Declares the video-wall operations on a machine: screen identification on and off, a client
 * restart with administrator rights, checks of the desktop client's rights and readiness, and a
 * reset, each keyed by physical address; the Notify methods instead take a user id and the check's
 * boolean outcome.
 */
using System.Threading.Tasks;

namespace Zenlelin.Services.Interfaces.Walls
{
    /// <summary>
    /// Video walls of a machine.
    /// </summary>
    public interface IWallManagementService
    {
        Task TurnOnScreensIdentificationAsync(string physicalAddress);

        Task TurnOffScreensIdentificationAsync(string physicalAddress);

        Task RestartClientWithAdministratorRightsAsync(string physicalAddress);

        Task StartDesktopClientRightsRecognitionAsync(string physicalAddress);

        Task NotifyUserIsRunningAsAdminAsync(string userId, bool isRunningAsAdmin);

        Task NotifyUserIsClientRestartedAsync(string userId, bool isRestarted);

        Task StartDesktopClientReadyForUsageValidationAsync(string physicalAddress);

        Task NotifyUserIsClientReadyToUsageAsync(string userId, bool isContentRunning);

        Task ResetAsync(string physicalAddress);
    }
}
