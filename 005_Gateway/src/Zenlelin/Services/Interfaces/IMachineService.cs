/*
 * Declares machine operations: queries that take no user argument, notifications to web users, and
 * updates that each change one attribute of a machine.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Zenlelin.Domain.Core.Entities;
using Zenlelin.Domain.Core.RealtimeInteraction.Notifications;
using Zenlelin.Domain.Core.ViewModels.LauncherViewModels;
using Zenlelin.Domain.Core.ViewModels.MachineViewModels;

namespace Zenlelin.Services.Interfaces
{
    /// <summary>
    /// Machines of the current user and what web users are told about them.
    /// </summary>
    public interface IMachineService
    {
        /// <summary>
        /// Neither query takes a user or owner argument.
        /// </summary>
        Task<IEnumerable<Machine>> GetActiveMachinesByOwnerAsync();

        Task<IEnumerable<Machine>> GetMachinesByUserAsync();

        /// <summary>
        /// Takes a contextId beside the data instead of a physical address.
        /// </summary>
        Task NotifyWebLocalDataFetchedAsync(string contextId, List<LocalLauncherViewModel> localLaunchers);

        /// <summary>
        /// A monitor error is identified by machine address plus monitor handler, and a machine
        /// error by the address alone.
        /// </summary>
        Task NotifyWebAboutMonitorErrorOnDesktopAsync(string physicalAddress, string monitorHandler, ErrorReport errorReport);

        Task NotifyWebAboutMachineErrorOnDesktopAsync(string physicalAddress, ErrorReport errorReport);

        Task NotifyWebUserWithInfoAsync(Notification notification);

        Task<object> GetSynchDataAsync(string physicalAddress);

        Task UpdateMachineTitleAsync(MachineTitleReportViewModel model);

        Task AssignDevicesToCategoryAsync(AssignDeviceToCategoryViewModel model);

        Task<string> GetLocationNameByPhysicalAddressAsync(string physicalAddress);

        Task UpdateMachineShowPrimaryFlagAsync(MachineShowPrimaryFlagViewModel model);

        Task SetUserLocationAsync(UpdateUserLocationViewModel model);

        Task<object> GetUserLocationAsync(string userId);

        Task StopAllPlaylists(string physicalAddress);

        /// <summary>
        /// Takes both the old and the new address.
        /// </summary>
        Task UpdatePhysicalAddressAsync(string oldPhysicalAddress, string newPhysicalAddress);

        Task UpdateIpAddressAsync(string physicalAddress, string ipAddress);

        Task UpdateAgentVersionAsync(string physicalAddress, string agentVersion);

        /// <summary>
        /// Takes group names instead of machine addresses.
        /// </summary>
        Task ShowImageInSnapshotAsync(List<string> groupNames, bool isToShowImage);

        Task GetActiveWindowsAsync(string physicalAddress);

        /// <summary>
        /// The only synchronous member; it returns void.
        /// </summary>
        void SendActiveWindows(MachineWindowsInfoViewModel machineWindowsInfo);
    }
}
