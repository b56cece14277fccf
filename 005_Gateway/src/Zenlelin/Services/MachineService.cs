/*
 * Serves the current user's machines from the Gateway database and pushes their changes through
 * the SignalR hub context. Reads and edits first pass GetAccessibleMachineAsync or EnsureAccess,
 * which check the machine against the current user through MachineAccess, then change the record
 * through the unit of work or a direct Execute statement. Edits the web shows end in
 * NotifyMachineProfileUpdatedAsync, which sends the reloaded record to the hub groups named by the
 * related users' ids; desktop commands go to the group named by the machine's physical address.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR;
using Zenlelin.Domain.Core.Constants.Web;
using Zenlelin.Domain.Core.Entities;
using Zenlelin.Domain.Core.Exceptions;
using Zenlelin.Domain.Core.RealtimeInteraction.Notifications;
using Zenlelin.Domain.Core.ViewModels.LauncherViewModels;
using Zenlelin.Domain.Core.ViewModels.MachineViewModels;
using Zenlelin.Infrastructure.Interfaces;
using Zenlelin.Services.Interfaces;
using static Zenlelin.Infrastructure.Repositories.MachinesRepository;

namespace Zenlelin.Services
{
    /// <summary>
    /// Machines of the current user over the Gateway's database; web users hear of them in their user groups, the
    /// machines in their own group (the physical address).
    /// </summary>
    public class MachineService : IMachineService
    {
        private readonly IUnitOfWork _unitOfWork;
        private readonly ICurrentUserDataService _currentUser;
        private readonly IMonitorCache _monitorCache;
        private readonly IHubContext _hubContext;

        public MachineService(IUnitOfWork unitOfWork, ICurrentUserDataService currentUser, IMonitorCache monitorCache, IHubContext hubContext)
        {
            _unitOfWork = unitOfWork;
            _currentUser = currentUser;
            _monitorCache = monitorCache;
            _hubContext = hubContext;
        }

        /// <summary>
        /// The user's own machines that have a monitor sending snapshots.
        /// </summary>
        public async Task<IEnumerable<Machine>> GetActiveMachinesByOwnerAsync()
        {
            // Materialised once so it can be filtered twice; passes false where
            // GetMachinesByUserAsync passes true.
            var machines = (await _unitOfWork.MachinesRepository.GetByUserAsync(_currentUser.UserId.Value, false)).ToList();
            // The cache yields keys, possibly one per monitor, so only their addresses are kept in
            // a set: keys for A's monitors 1 and 2 and none for B give {A}, and of machines A and
            // B only A is returned.
            var active = new HashSet<string>(_monitorCache.FilterActiveMachines(machines).Select(k => k.PhysicalAddress));
            return machines.Where(m => active.Contains(m.PhysicalAddress)).ToList();
        }

        public Task<IEnumerable<Machine>> GetMachinesByUserAsync()
        {
            return _unitOfWork.MachinesRepository.GetByUserAsync(_currentUser.UserId.Value, true);
        }

        /// <summary>
        /// The web connection that asked for the machine's local data (TriggerFetchingLocalData) gets its launchers.
        /// </summary>
        public async Task NotifyWebLocalDataFetchedAsync(string contextId, List<LocalLauncherViewModel> localLaunchers)
        {
            // Goes to that single connection id rather than to a user group, so no other
            // connection receives the launchers.
            await _hubContext.Clients.Client(contextId).LocalDataFetched(localLaunchers);
        }

        public async Task NotifyWebAboutMonitorErrorOnDesktopAsync(string physicalAddress, string monitorHandler, ErrorReport errorReport)
        {
            // Every user related to the machine through a monitor or through the machine itself
            // gets the report, each once, as one hub group per user id.
            await _hubContext.Clients.Groups(await GetUsersRelatedToMachineAsync(physicalAddress)).MonitorErrorOnDesktop(monitorHandler, errorReport);
        }

        public async Task NotifyWebAboutMachineErrorOnDesktopAsync(string physicalAddress, ErrorReport errorReport)
        {
            await _hubContext.Clients.Groups(await GetUsersRelatedToMachineAsync(physicalAddress)).MachineErrorOnDesktop(errorReport);
        }

        public async Task NotifyWebUserWithInfoAsync(Notification notification)
        {
            await _hubContext.Clients.Groups(await GetUsersRelatedToMachineAsync(notification.PhysicalAddress)).NotifyUserWithInfo(notification);
        }

        /// <summary>
        /// The profiles of the machine's monitors as stored here, with their assigned playlists (a machine not
        /// registered yet has none), and its active schedules.
        /// </summary>
        public async Task<object> GetSynchDataAsync(string physicalAddress)
        {
            // An address with no machine record yields an empty package before any access check,
            // so an unregistered address gets no profiles and no schedules rather than an error.
            if (await _unitOfWork.MachinesRepository.GetMachineShortModelByPhysicalAddressAsync(physicalAddress) == null)
            {
                return new MachineSynchPackage();
            }

            EnsureAccess(physicalAddress);
            var profiles = (await _unitOfWork.MonitorsRepository.GetByMachineAsync(physicalAddress)).ToList();
            // Each profile with an assigned playlist id gets that playlist loaded inside its own
            // Query call; a null id leaves AssignedPlaylist null. ActiveSchedules below holds only
            // active, not completed rows, upcast to Schedule.
            profiles.ForEach(m => m.AssignedPlaylist = m.IdAssignedPlaylist == null ? null : Query(c => PlaylistService.Load(c, m.IdAssignedPlaylist.Value)));
            return new MachineSynchPackage
            {
                ActiveSchedules = ScheduleService.GetByMachine(physicalAddress, false).ToList<Schedule>(),
                MonitorProfiles = profiles
            };
        }

        public async Task UpdateMachineTitleAsync(MachineTitleReportViewModel model)
        {
            // Called for its checks only: an unknown address throws RecordNotFoundException and
            // the access check runs before the title changes; the returned machine is unused.
            await GetAccessibleMachineAsync(model.PhysicalAddress);
            await _unitOfWork.MachinesRepository.UpdateTitleAsync(model.PhysicalAddress, model.Title);
            await NotifyMachineProfileUpdatedAsync(model.PhysicalAddress);
        }

        /// <summary>
        /// The machines go into the category (none when it is null) and are shared with the users the category is
        /// shared with.
        /// </summary>
        public async Task AssignDevicesToCategoryAsync(AssignDeviceToCategoryViewModel model)
        {
            // Checked once before the loop, so an unknown id changes no machine; a null id skips
            // the check, takes the machines out of any category and, below, shares nothing and
            // removes no share.
            if (model.CategoryId != null && await _unitOfWork.DeviceCategoryRepository.GetOneAsync(model.CategoryId.Value) == null)
            {
                throw new RecordNotFoundException(ExceptionMessagesWebConstants.DeviceCategoryNotFound);
            }

            foreach (var physicalAddress in model.PhysicalAddresses)
            {
                // Each address is checked just before its own update, so an inaccessible one stops
                // the loop after earlier machines are already updated and announced.
                await GetAccessibleMachineAsync(physicalAddress);
                await _unitOfWork.MachinesRepository.UpdateCategoryAsync(physicalAddress, model.CategoryId);
                if (model.CategoryId != null)
                {
                    // Example: a category shared with users u1 and u2 gives the machine and each
                    // of its monitors a relation to both.
                    foreach (var userId in await _unitOfWork.DeviceCategoryRepository.SelectUsersRelatedToDeviceCategorySharingConsideredAsync(model.CategoryId))
                    {
                        await ShareMachineAsync(_unitOfWork, physicalAddress, userId);
                    }
                }

                await NotifyMachineProfileUpdatedAsync(physicalAddress);
            }
        }

        public async Task<string> GetLocationNameByPhysicalAddressAsync(string physicalAddress)
        {
            return (await GetAccessibleMachineAsync(physicalAddress)).Title;
        }

        public async Task UpdateMachineShowPrimaryFlagAsync(MachineShowPrimaryFlagViewModel model)
        {
            await GetAccessibleMachineAsync(model.PhysicalAddress);
            await Execute("UPDATE Machines SET ShowPrimaryFlag = @ShowPrimaryFlag WHERE PhysicalAddress = @PhysicalAddress", model);
            await NotifyMachineProfileUpdatedAsync(model.PhysicalAddress);
        }

        /// <summary>
        /// Of the current user's machines, the user's locations become those listed: shared with the user, the others
        /// no longer.
        /// </summary>
        public async Task SetUserLocationAsync(UpdateUserLocationViewModel model)
        {
            // Every listed address is checked before anything changes, so one unknown or
            // inaccessible address leaves all relations as they were.
            foreach (var physicalAddress in model.PhysicalAddresses)
            {
                await GetAccessibleMachineAsync(physicalAddress);
            }

            // With the current user's machines A, B and C and the list [A], the target user gets A
            // and loses B and C; a listed address absent from the current user's machines gets
            // nothing.
            foreach (var machine in await GetMachinesByUserAsync())
            {
                if (model.PhysicalAddresses.Contains(machine.PhysicalAddress))
                {
                    await ShareMachineAsync(_unitOfWork, machine.PhysicalAddress, model.UserId);
                }
                else
                {
                    // Both the machine relation and the per-monitor relations of the target user
                    // go in one statement batch, so no monitor of the machine stays visible
                    // through its own relation.
                    await Execute("DELETE FROM UserMachineRelations WHERE MachinePhysicalAddress = @PhysicalAddress AND UserId = @UserId; " +
                        "DELETE FROM UserMonitorRelations WHERE MachinePhysicalAddress = @PhysicalAddress AND UserId = @UserId", new { machine.PhysicalAddress, model.UserId });
                }
            }
        }

        /// <summary>
        /// The machines (locations) the user owns or that are shared with the user.
        /// </summary>
        public async Task<object> GetUserLocationAsync(string userId)
        {
            return await _unitOfWork.MachinesRepository.GetByUserAsync(userId, true);
        }

        public async Task StopAllPlaylists(string physicalAddress)
        {
            // Only the access check runs; no machine record is required before the StopAllContent
            // command goes to the machine's group.
            EnsureAccess(physicalAddress);
            await _hubContext.Clients.Group(physicalAddress).StopAllContent();
        }

        public async Task UpdatePhysicalAddressAsync(string oldPhysicalAddress, string newPhysicalAddress)
        {
            await GetAccessibleMachineAsync(oldPhysicalAddress);
            // A blank new address or one already held by a machine throws ArgumentException before
            // anything is written.
            if (string.IsNullOrWhiteSpace(newPhysicalAddress)
                || await _unitOfWork.MachinesRepository.GetMachineShortModelByPhysicalAddressAsync(newPhysicalAddress) != null)
            {
                throw new ArgumentException("The new physical address is empty or taken by another machine");
            }

            await _unitOfWork.MachinesRepository.UpdatePhysicalAddressAsync(oldPhysicalAddress, newPhysicalAddress);
            // The record now lives under the new address, so the notification is looked up by it.
            await NotifyMachineProfileUpdatedAsync(newPhysicalAddress);
        }

        public async Task UpdateIpAddressAsync(string physicalAddress, string ipAddress)
        {
            await GetAccessibleMachineAsync(physicalAddress);
            await _unitOfWork.MachinesRepository.UpdateIpAddressAsync(physicalAddress, ipAddress);
        }

        public async Task UpdateAgentVersionAsync(string physicalAddress, string agentVersion)
        {
            await GetAccessibleMachineAsync(physicalAddress);
            await _unitOfWork.MachinesRepository.UpdateVersionAsync(physicalAddress, agentVersion);
        }

        /// <summary>
        /// The monitors of the groups (monitor keys) send their image in the machine's snapshots, or leave it out.
        /// </summary>
        public async Task ShowImageInSnapshotAsync(List<string> groupNames, bool isToShowImage)
        {
            foreach (var groupName in groupNames)
            {
                // Group names have the form address_handler, split at the first '_': "AA-01_2"
                // gives address "AA-01" and handler "2", and "AA_1_2" gives "AA" and "1_2". A name
                // without '_' makes IndexOf return -1 and Substring throw
                // ArgumentOutOfRangeException.
                var separator = groupName.IndexOf('_');
                var (physicalAddress, monitorHandler) = (groupName.Substring(0, separator), groupName.Substring(separator + 1));
                // Each monitor is checked before its own command, so one that fails its check
                // stops the loop after the earlier machines were already told.
                MachineAccess.EnsureMonitor(_unitOfWork, _currentUser.UserId.Value, physicalAddress, monitorHandler);
                await _hubContext.Clients.Group(physicalAddress).ShowImageInSnapshot(monitorHandler, isToShowImage);
            }
        }

        /// <summary>
        /// The machine is asked for its open windows, which it sends back for the current user (SendActiveWindows).
        /// </summary>
        public async Task GetActiveWindowsAsync(string physicalAddress)
        {
            await GetAccessibleMachineAsync(physicalAddress);
            // The current user's id is sent along so the machine's answer, coming back through
            // SendActiveWindows, is addressed to that user's group.
            await _hubContext.Clients.Group(physicalAddress).GetActiveWindows(_currentUser.UserId.Value);
        }

        public void SendActiveWindows(MachineWindowsInfoViewModel machineWindowsInfo)
        {
            _hubContext.Clients.Group(machineWindowsInfo.UserId).ActiveWindows(machineWindowsInfo);
        }

        /// <summary>
        /// The machine and its monitors become the user's to see.
        /// </summary>
        internal static async Task ShareMachineAsync(IUnitOfWork unitOfWork, string physicalAddress, string userId)
        {
            // The machine relation comes first, then one monitor relation per monitor the machine
            // has now; monitors registered later aren't covered by this call.
            await unitOfWork.MachinesRepository.AddUserMachineRelationAsync(new UserMachineRelation { MachinePhysicalAddress = physicalAddress, UserId = userId });
            foreach (var monitor in await unitOfWork.MonitorsRepository.GetByMachineAsync(physicalAddress))
            {
                await unitOfWork.MonitorsRepository.AddUserMonitorRelationAsync(
                    new UserMonitorRelation { MachinePhysicalAddress = physicalAddress, MonitorHandler = monitor.MonitorHandler, UserId = userId });
            }
        }

        private async Task<Machine> GetAccessibleMachineAsync(string physicalAddress)
        {
            // Existence is checked before access, so an unknown address throws
            // RecordNotFoundException whatever the user's rights.
            var machine = await _unitOfWork.MachinesRepository.GetMachineShortModelByPhysicalAddressAsync(physicalAddress)
                ?? throw new RecordNotFoundException(ExceptionMessagesWebConstants.MachineNotFound);
            EnsureAccess(physicalAddress);
            return machine;
        }

        private void EnsureAccess(string physicalAddress)
        {
            MachineAccess.EnsureMachine(_unitOfWork, _currentUser.UserId.Value, physicalAddress);
        }

        private async Task<List<string>> GetUsersRelatedToMachineAsync(string physicalAddress)
        {
            var userIds = await _unitOfWork.MonitorsRepository.GetUsersRelatedToMachineAsync(physicalAddress, true);
            // Monitor-level and machine-level relations are merged and Union drops duplicates:
            // [u1, u2] and [u2, u3] give [u1, u2, u3], so each user's group is addressed once.
            return userIds.Union(_unitOfWork.MachinesRepository.SelectUsersRelatedToMachine(physicalAddress, true)).ToList();
        }

        private async Task NotifyMachineProfileUpdatedAsync(string physicalAddress)
        {
            // GetOneAsync loads the full record, unlike the short model used for the checks, and
            // that record is what the web users receive.
            var machine = await _unitOfWork.MachinesRepository.GetOneAsync(physicalAddress);
            await _hubContext.Clients.Groups(await GetUsersRelatedToMachineAsync(physicalAddress)).MachineProfileUpdated(machine);
        }
    }
}
