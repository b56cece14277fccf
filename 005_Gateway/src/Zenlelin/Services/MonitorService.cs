/*
 * Serves the current user's monitors from the Gateway database and sends monitor commands through
 * the SignalR hub context. Each operation first checks the machine or the monitor against the
 * current user through MachineAccess, directly or via GetAccessibleMonitorAsync. It then writes
 * through the unit of work or a direct MachinesRepository.Execute statement, and either sends a
 * command to the hub group named by the machine's physical address or reports the change to the
 * groups named by the ids of the users related to the machine. Profile, start option and playlist
 * changes are stored for the machine to read; identification, resolution, snapshot and
 * refresh-rate commands are only sent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR;
using Zenlelin.Common.Domain.Models.MonitorModels;
using Zenlelin.Domain.Core.Common.MonitorKey;
using Zenlelin.Domain.Core.Constants;
using Zenlelin.Domain.Core.Constants.Web;
using Zenlelin.Domain.Core.Entities;
using Zenlelin.Domain.Core.Exceptions;
using Zenlelin.Domain.Core.ViewModels.MonitorViewModels;
using Zenlelin.Infrastructure.Interfaces;
using Zenlelin.Services.Enums;
using Zenlelin.Services.Interfaces;

namespace Zenlelin.Services
{
    /// <summary>
    /// Monitors of the current user over the Gateway's database; the commands for them go to their machine's hub
    /// group (its physical address) under the names the desktop client listens for.
    /// </summary>
    public class MonitorService : IMonitorService
    {
        private readonly IUnitOfWork _unitOfWork;
        private readonly ICurrentUserDataService _currentUser;
        private readonly IMonitorCache _monitorCache;
        private readonly IHubContext _hubContext;

        public MonitorService(IUnitOfWork unitOfWork, ICurrentUserDataService currentUser, IMonitorCache monitorCache, IHubContext hubContext)
        {
            _unitOfWork = unitOfWork;
            _currentUser = currentUser;
            _monitorCache = monitorCache;
            _hubContext = hubContext;
        }

        /// <summary>
        /// The user's monitors; with onlyActive those that sent a snapshot lately.
        /// </summary>
        public async Task<IEnumerable<Monitor>> GetActiveMonitorsByUserAsync(bool onlyActive)
        {
            // The full list is loaded either way; the cache is asked only when onlyActive is set.
            var monitors = await GetMonitorsByCurrentUserAsync();
            if (!onlyActive)
            {
                return monitors;
            }

            // Stub machines carrying only an address, one per distinct address, are all the cache
            // is given.
            var machines = monitors.Select(m => m.MachinePhysicalAddress).Distinct().Select(a => new Machine { PhysicalAddress = a });
            // Active monitors are matched by the formatted string of address and handler: of
            // monitors (A,1), (A,2) and (B,1), cache keys for (A,1) alone leave just that monitor.
            var active = new HashSet<string>(_monitorCache.FilterActiveMachines(machines).Select(k => MonitorKey.CreateFormattedString(k.PhysicalAddress, k.MonitorHandler)));
            return monitors.Where(m => active.Contains(MonitorKey.CreateFormattedString(m.MachinePhysicalAddress, m.MonitorHandler))).ToList();
        }

        public Task<IEnumerable<Monitor>> GetMonitorsByCurrentUserAsync()
        {
            return _unitOfWork.MonitorsRepository.GetByUserAsync(_currentUser.UserId.Value, false);
        }

        public async Task<Monitor> GetMonitorByHandlerAsync(string machinePhysicalAddress, string monitorHandler)
        {
            // Only existence is checked here; GetAccessibleMonitorAsync puts the access check in
            // front of it.
            return await _unitOfWork.MonitorsRepository.GetOneAsync(machinePhysicalAddress, monitorHandler)
                ?? throw new RecordNotFoundException(ExceptionMessagesWebConstants.MonitorNotFound);
        }

        /// <summary>
        /// The monitors get the playlist (none when it is null); the machines play it when asked or at their start.
        /// </summary>
        public Task AssignPlaylistToMonitorsAsync(PluralAssignment assignments)
        {
            // The playlist is checked only when one is given; a null id clears the monitors'
            // assignment.
            if (assignments.PlaylistId != null)
            {
                PlaylistService.GetAccessible(_currentUser.UserId.Value, assignments.PlaylistId.Value, false);
            }

            foreach (var key in assignments.Monitors)
            {
                // Each monitor is checked just before its own update, so a key that fails its
                // check leaves the earlier monitors already assigned.
                MachineAccess.EnsureMonitor(_unitOfWork, _currentUser.UserId.Value, key.PhysicalAddress, key.MonitorHandler);
                Infrastructure.Repositories.MachinesRepository.Execute(
                    "UPDATE Monitors SET IdAssignedPlaylist = @PlaylistId WHERE MachinePhysicalAddress = @PhysicalAddress AND MonitorHandler = @MonitorHandler",
                    new { assignments.PlaylistId, key.PhysicalAddress, key.MonitorHandler });
            }

            // The work above is done before the method returns, and the finished task is all it
            // hands back.
            return Task.FromResult(0);
        }

        public async Task AssignPlaylistToMonitorsAndPlayAsync(PluralAssignment assignments)
        {
            await AssignPlaylistToMonitorsAsync(assignments);
            // Clearing the assignment plays nothing.
            if (assignments.PlaylistId == null)
            {
                return;
            }

            // The playlist is fetched again here, as the object to send, after
            // AssignPlaylistToMonitorsAsync has already checked it.
            var playlist = PlaylistService.GetAccessible(_currentUser.UserId.Value, assignments.PlaylistId.Value, false);
            foreach (var key in assignments.Monitors)
            {
                // Each keyed monitor is switched in turn to the playlist.
                await PlayerService.ChangeScreenAsync(_hubContext, key.PhysicalAddress, key.MonitorHandler, playlist);
            }
        }

        /// <summary>
        /// The machine becomes the current user's, keeps its category, and its monitors not yet known are added;
        /// the users who see it are told their screens changed.
        /// </summary>
        public async Task RegisterNewMonitorsAsync(Machine machine)
        {
            // The ?. turns a null machine into the same ArgumentException as a blank address.
            if (string.IsNullOrWhiteSpace(machine?.PhysicalAddress))
            {
                throw new ArgumentException("PhysicalAddress not specified");
            }

            // The sender becomes the owner whatever the incoming model says.
            machine.UserId = _currentUser.UserId.Value;
            var machineOldInstance = await _unitOfWork.MachinesRepository.GetMachineShortModelByPhysicalAddressAsync(machine.PhysicalAddress);
            // The category comes from the stored record, null for a new machine, so re-registering
            // never changes it through the incoming model.
            machine.CategoryId = machineOldInstance?.CategoryId;
            foreach (var monitor in machine.Monitors)
            {
                // Each reported monitor goes through RefreshAsync with its machine, one call at a
                // time.
                await _unitOfWork.MonitorsRepository.RefreshAsync(machine, monitor);
            }

            var userIds = await _unitOfWork.MonitorsRepository.GetUsersRelatedToMachineAsync(machine.PhysicalAddress, true);
            // The previous owner is added to the related users so they hear of the change too;
            // Distinct drops the id if it is already present.
            if (machineOldInstance?.UserId != null)
            {
                userIds.Add(machineOldInstance.UserId);
            }

            await _hubContext.Clients.Groups(userIds.Distinct().ToList()).ScreenCacheChanged();
        }

        public async Task UpdateMonitorTitleAsync(UpdateMonitorTitleViewModel model)
        {
            var monitor = await GetAccessibleMonitorAsync(model.MachinePhysicalAddress, model.MonitorHandler);
            await _unitOfWork.MonitorsRepository.UpdateTitleAsync(model.MachinePhysicalAddress, model.MonitorHandler, model.Title);
            // The local copy is patched rather than reloaded, so it carries the title the web
            // users are sent.
            monitor.MonitorTitle = model.Title;
            var userIds = await _unitOfWork.MonitorsRepository.GetUsersRelatedToMachineAsync(model.MachinePhysicalAddress, true);
            await _hubContext.Clients.Groups(userIds).MonitorProfileUpdated(monitor);
        }

        /// <summary>
        /// The machines read the start options with their monitor profiles when they synchronise.
        /// </summary>
        public async Task UpdateMonitorStartOptionsAsync(List<UpdateMonitorStartOptionsViewModel> model)
        {
            // Each entry is checked and written in turn; no notification follows.
            foreach (var options in model)
            {
                await GetAccessibleMonitorAsync(options.MachinePhysicalAddress, options.MonitorHandler);
                await _unitOfWork.MonitorsRepository.UpdateStartOptionsAsync(options.MachinePhysicalAddress, options.MonitorHandler, options.StartOptions);
            }
        }

        /// <summary>
        /// The monitor's title, start options and assigned playlist (one the user may use) change; the machine reads
        /// them when it synchronises.
        /// </summary>
        public async Task UpdateMonitorProfileAsync(UpdateMonitorProfileViewModel model)
        {
            await GetAccessibleMonitorAsync(model.MachinePhysicalAddress, model.MonitorHandler);
            // A given playlist must be one the user may use; null clears the assignment.
            if (model.IdAssignedPlaylist != null)
            {
                PlaylistService.GetAccessible(_currentUser.UserId.Value, model.IdAssignedPlaylist.Value, false);
            }

            // One statement writes title, start options and playlist from the model's properties
            // of the same names, so all three are replaced by the model's values.
            await Infrastructure.Repositories.MachinesRepository.Execute(
                "UPDATE Monitors SET MonitorTitle = @MonitorTitle, StartOptions = @StartOptions, IdAssignedPlaylist = @IdAssignedPlaylist " +
                "WHERE MachinePhysicalAddress = @MachinePhysicalAddress AND MonitorHandler = @MonitorHandler", model);
            var userIds = await _unitOfWork.MonitorsRepository.GetUsersRelatedToMachineAsync(model.MachinePhysicalAddress, true);
            // The monitor is reloaded after the write, so the users receive its stored state.
            await _hubContext.Clients.Groups(userIds).MonitorProfileUpdated(await GetMonitorByHandlerAsync(model.MachinePhysicalAddress, model.MonitorHandler));
        }

        /// <summary>
        /// Each machine shows the identification of the keyed screens, or only their names.
        /// </summary>
        public async Task EnableIdentifyScreensAsync(MonitorKey[] keys, bool showScreenNameOnly)
        {
            // Keys are grouped by machine so each gets one message with all its handlers: (A,1),
            // (A,2) and (B,1) send [1, 2] to A and [1] to B. Access is checked per machine, not
            // per monitor.
            foreach (var machine in keys.GroupBy(k => k.PhysicalAddress))
            {
                MachineAccess.EnsureMachine(_unitOfWork, _currentUser.UserId.Value, machine.Key);
                await _hubContext.Clients.Group(machine.Key).EnableIdentifyScreens(machine.Select(k => k.MonitorHandler).ToArray(), showScreenNameOnly);
            }
        }

        public async Task DisableIdentifyScreensAsync()
        {
            // Sent to every machine the user owns or shares, with no handler list.
            var machines = await _unitOfWork.MachinesRepository.GetByUserAsync(_currentUser.UserId.Value, true);
            await _hubContext.Clients.Groups(machines.Select(m => m.PhysicalAddress).ToList()).DisableIdentifyScreens();
        }

        public async Task ChangeImageResolutionAsync(UpdateMonitorImageResolutionViewModel model, bool isToDecreaseResolutionForScreensExceptFullScreen)
        {
            MachineAccess.EnsureMonitor(_unitOfWork, _currentUser.UserId.Value, model.PhysicalAddress, model.MonitorHandler);
            // ScreenId carries the monitor handler; the flag travels separately in the hub call.
            var resolution = new UpdateMonitorImageResolution
            {
                ScreenId = model.MonitorHandler,
                ImageResolutionWidth = model.ImageResolutionWidth,
                ImageResolutionHeight = model.ImageResolutionHeight
            };
            await _hubContext.Clients.Group(model.PhysicalAddress).ChangeScreenImageResolution(resolution, isToDecreaseResolutionForScreensExceptFullScreen);
        }

        public async Task ResetImageResolutionAsync(IEnumerable<ResetMonitorImageResolutionViewModel> models)
        {
            foreach (var model in models)
            {
                // Only the machine is checked; every handler in the model goes to it.
                MachineAccess.EnsureMachine(_unitOfWork, _currentUser.UserId.Value, model.PhysicalAddress);
                await _hubContext.Clients.Group(model.PhysicalAddress).ResetScreensImageResolution(model.MonitorHandlers);
            }
        }

        /// <summary>
        /// The web now watches the machines' monitor groups: a dashboard's machines take a short cache policy, a single
        /// machine a burst of one-second snapshots.
        /// </summary>
        public async Task ConnectedToWebMonitorGroupAsync(List<string> machineAddresses, bool isFromDashboard)
        {
            // ForEach finishes all checks before any message, so one refused address sends
            // nothing.
            machineAddresses.ForEach(a => MachineAccess.EnsureMachine(_unitOfWork, _currentUser.UserId.Value, a));
            // A dashboard asks for the temporary cache policy, a single machine for the shorter
            // interval; the trigger is sent as its integer value in text.
            var trigger = isFromDashboard ? SnapshotIntervalTrigger.TemporaryCachePolicy : SnapshotIntervalTrigger.DecreaseSnapshotInterval;
            await _hubContext.Clients.Groups(machineAddresses).SetTemporarySnapshotInterval(((int)trigger).ToString());
        }

        /// <summary>
        /// Opening the full-screen view sets the monitor's snapshot rate; closing it stops the fast snapshots.
        /// </summary>
        public async Task SetFullscreenParametersAsync(SetFullscreenParametersViewModel model)
        {
            MachineAccess.EnsureMonitor(_unitOfWork, _currentUser.UserId.Value, model.PhysicalAddress, model.MonitorHandler);
            // The fullscreen flag is stored before the machine is told.
            _unitOfWork.MonitorsRepository.SetFullscreen(model.PhysicalAddress, model.MonitorHandler, model.IsFullscreen);
            // Closing sends a null rate for the handler rather than a number.
            await _hubContext.Clients.Group(model.PhysicalAddress).SetRefreshRate(model.MonitorHandler, model.IsFullscreen ? model.RefreshRate : null);
        }

        public async Task<bool> SetAnonymousAsync(SetFullscreenAnonymousViewModel model)
        {
            await GetAccessibleMonitorAsync(model.PhysicalAddress, model.MonitorHandler);
            await _unitOfWork.MonitorsRepository.SetAnonymousAllowedAsync(model.PhysicalAddress, model.MonitorHandler, model.IsAnonymousAllowed);
            // The answer is read back after the write rather than echoed from the request.
            return _unitOfWork.MonitorsRepository.IsAllowedAnonymousHandler(model.PhysicalAddress, model.MonitorHandler);
        }

        public Task<bool> GetAnonymousAllowedAsync(string physicalAddress, string handler)
        {
            // Read synchronously and wrapped in a finished task.
            return Task.FromResult(_unitOfWork.MonitorsRepository.IsAllowedAnonymousHandler(physicalAddress, handler));
        }

        public async Task<object> GetFullscreenAsync()
        {
            return await _unitOfWork.MonitorsRepository.GetByUserAsync(_currentUser.UserId.Value, true);
        }

        public Task<IEnumerable<Monitor>> GetAvailableUserMonitorsAsync(string userId)
        {
            return _unitOfWork.MonitorsRepository.GetByUserAsync(userId, false);
        }

        private async Task<Monitor> GetAccessibleMonitorAsync(string physicalAddress, string monitorHandler)
        {
            // The access check runs here before the existence check in GetMonitorByHandlerAsync,
            // the reverse of MachineService's order.
            MachineAccess.EnsureMonitor(_unitOfWork, _currentUser.UserId.Value, physicalAddress, monitorHandler);
            return await GetMonitorByHandlerAsync(physicalAddress, monitorHandler);
        }
    }
}
