using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.SignalR;
using Zenlelin.Domain.Core.Common.MonitorKey;
using Zenlelin.Domain.Core.Constants.Web;
using Zenlelin.Domain.Core.Entities;
using Zenlelin.Domain.Core.Enumerations;
using Zenlelin.Domain.Core.Exceptions;
using Zenlelin.Domain.Core.ViewModels.MonitorViewModels;
using Zenlelin.Domain.Core.ViewModels.PlaylistViewModels;
using Zenlelin.Infrastructure.Interfaces;
using Zenlelin.Services.Interfaces;
using static Zenlelin.Infrastructure.Repositories.MachinesRepository;

namespace Zenlelin.Services
{
    /// <summary>
    /// Playback on monitors: each command goes to the monitor's machine group under the names the desktop client
    /// listens for (ChangeScreen, HandlePlaylist, StopContent, CleanMonitors). A physical button signs in with its
    /// apiKey, "user:secret" as the ApiKey header, the secret being the user's password or one of the user's API tokens.
    /// </summary>
    public class PlayerService : IPlayerService
    {
        private static readonly Dictionary<string, CancellationTokenSource> Timers = new Dictionary<string, CancellationTokenSource>();

        private readonly IUnitOfWork _unitOfWork;
        private readonly ICurrentUserDataService _currentUser;
        private readonly IHubContext _hubContext;

        public PlayerService(IUnitOfWork unitOfWork, ICurrentUserDataService currentUser, IHubContext hubContext)
        {
            _unitOfWork = unitOfWork;
            _currentUser = currentUser;
            _hubContext = hubContext;
        }

        public async Task StartPlaylist(StartPlaylistViewModel model)
        {
            MachineAccess.EnsureMonitor(_unitOfWork, _currentUser.UserId.Value, model.PhysicalAddress, model.MonitorHandler);
            var playlist = PlaylistService.GetAccessible(_currentUser.UserId.Value, model.PlaylistId, false);
            await ChangeScreenAsync(_hubContext, model.PhysicalAddress, model.MonitorHandler, playlist);
        }

        /// <summary>
        /// The physical button of a machine: its monitors start the lead (first) item of their assigned playlists, or
        /// the items after it.
        /// </summary>
        public async Task StartItemsOnMonitorFromButtonAsync(string machinePhysicalAddress, string apiKey, bool isLeadItem)
        {
            var userId = ButtonUser(apiKey);
            MachineAccess.EnsureMachine(_unitOfWork, userId, machinePhysicalAddress);
            var keys = Query(c => c.Query<MonitorKey>(
                "SELECT MachinePhysicalAddress AS PhysicalAddress, MonitorHandler FROM Monitors WHERE MachinePhysicalAddress = @machinePhysicalAddress", new { machinePhysicalAddress }).ToList());
            await StartAssignedAsync(userId, keys, isLeadItem, null);
        }

        public async Task StartItemsOnMonitorTagFromButtonAsync(int monitorTagId, string apiKey, bool isLeadItem)
        {
            var userId = ButtonUser(apiKey);
            await StartAssignedAsync(userId, MonitorTagService.GetTagMonitors(monitorTagId, userId), isLeadItem, null);
        }

        /// <summary>
        /// The monitors (those of the tag when one is given) start the playlists assigned to them, after the delay in
        /// seconds, and stop them when the timer's interval ends; monitors with none assigned are left as they are.
        /// </summary>
        public async Task StartAssignedPlaylistAsync(TimeSpan? timerInterval = null, int? delay = null, int? monitorTagId = null, params MonitorKey[] keys)
        {
            if (monitorTagId != null)
            {
                keys = MonitorTagService.GetTagMonitors(monitorTagId.Value, _currentUser.UserId.Value).ToArray();
            }

            if (delay > 0)
            {
                await Task.Delay(TimeSpan.FromSeconds(delay.Value));
            }

            await StartAssignedAsync(_currentUser.UserId.Value, keys, null, timerInterval);
        }

        public async Task StopPlaylist(params MonitorKey[] keys)
        {
            foreach (var key in keys)
            {
                MachineAccess.EnsureMonitor(_unitOfWork, _currentUser.UserId.Value, key.PhysicalAddress, key.MonitorHandler);
                await _hubContext.Clients.Group(key.PhysicalAddress).StopContent(key.MonitorHandler);
            }
        }

        public async Task CleanMonitor(CleanViewModel model)
        {
            MachineAccess.EnsureMachine(_unitOfWork, _currentUser.UserId.Value, model.PhysicalAddress);
            await _hubContext.Clients.Group(model.PhysicalAddress).CleanMonitors(model.MonitorHandlers);
        }

        /// <summary>
        /// The monitor plays its assigned playlist again as it now stands.
        /// </summary>
        public Task RefreshContent(MonitorKey key)
        {
            var playlistId = Query(c => c.ExecuteScalar<int?>(
                "SELECT IdAssignedPlaylist FROM Monitors WHERE MachinePhysicalAddress = @PhysicalAddress AND MonitorHandler = @MonitorHandler", key));
            return HandlePlaylistAsync(_currentUser.UserId.Value, key, PlayerAction.Refresh, playlistId == null ? null : Query(c => PlaylistService.Load(c, playlistId.Value)));
        }

        public Task PlayForward(MonitorKey key) => HandlePlaylistAsync(_currentUser.UserId.Value, key, PlayerAction.Next, null);

        public Task PlayForwardFromButtonAsync(string machinePhysicalAddress, string monitorHandler, string apiKey)
        {
            return HandlePlaylistAsync(ButtonUser(apiKey), new MonitorKey { PhysicalAddress = machinePhysicalAddress, MonitorHandler = monitorHandler }, PlayerAction.Next, null);
        }

        public Task PlayBackward(MonitorKey key) => HandlePlaylistAsync(_currentUser.UserId.Value, key, PlayerAction.Previous, null);

        /// <summary>
        /// Every monitor of the user's machines that has the playlist assigned starts it.
        /// </summary>
        public async Task StartPlaylistOnAllAssignedMonitors(int playlistId)
        {
            var playlist = PlaylistService.GetAccessible(_currentUser.UserId.Value, playlistId, false);
            foreach (var key in await AssignedMonitorsAsync(new[] { playlistId }))
            {
                await ChangeScreenAsync(_hubContext, key.PhysicalAddress, key.MonitorHandler, playlist);
            }
        }

        public async Task StopPlaylistsOnAllAssignedMonitorsAsync(IEnumerable<int> playlistsIds)
        {
            await StopPlaylist((await AssignedMonitorsAsync(playlistsIds)).ToArray());
        }

        /// <summary>
        /// The monitor's timer, kept by the Gateway: started (in place of one already running) or stopped. When its
        /// interval ends the monitor stops its playlist.
        /// </summary>
        public Task HandleTimerOnPlaylistAsync(TimeSpan timerInterval, TimerAction timerAction, MonitorKey key)
        {
            var userId = _currentUser.UserId.Value;
            MachineAccess.EnsureMonitor(_unitOfWork, userId, key.PhysicalAddress, key.MonitorHandler);
            var name = key.PhysicalAddress + "\n" + key.MonitorHandler;
            var timer = timerAction == TimerAction.Start ? new CancellationTokenSource() : null;
            lock (Timers)
            {
                if (Timers.TryGetValue(name, out var running))
                {
                    running.Cancel();
                    Timers.Remove(name);
                }

                if (timer != null)
                {
                    Timers[name] = timer;
                }
            }

            if (timer != null)
            {
                Task.Delay(timerInterval, timer.Token).ContinueWith(async delay =>
                {
                    lock (Timers)
                    {
                        if (!Timers.TryGetValue(name, out var running) || running != timer)
                        {
                            return;
                        }

                        Timers.Remove(name);
                    }

                    await HandlePlaylistAsync(userId, key, PlayerAction.Stop, null);
                });
            }

            return Task.CompletedTask;
        }

        internal static async Task ChangeScreenAsync(IHubContext hubContext, string physicalAddress, string monitorHandler, Playlist playlist)
        {
            await hubContext.Clients.Group(physicalAddress).ChangeScreen(new { ScreenId = monitorHandler, Playlist = playlist, NotifyIconTitle = "Playlist started", NotifyIconText = $"\"{playlist.PlaylistTitle}\"" });
        }

        private async Task HandlePlaylistAsync(string userId, MonitorKey key, PlayerAction action, Playlist playlist)
        {
            MachineAccess.EnsureMonitor(_unitOfWork, userId, key.PhysicalAddress, key.MonitorHandler);
            await _hubContext.Clients.Group(key.PhysicalAddress).HandlePlaylist(new { ScreenId = key.MonitorHandler, PlayerAction = action, Playlist = playlist, NotifyIconTitle = "Player", NotifyIconText = action.ToString() });
        }

        /// <summary>
        /// Each monitor starts its assigned playlist, only its lead (first) item or only the items after it when asked
        /// (none left, the monitor is left as it is), and its timer when an interval is given.
        /// </summary>
        private async Task StartAssignedAsync(string userId, IEnumerable<MonitorKey> keys, bool? isLeadItem, TimeSpan? timerInterval)
        {
            foreach (var key in keys)
            {
                MachineAccess.EnsureMonitor(_unitOfWork, userId, key.PhysicalAddress, key.MonitorHandler);
                var playlist = Query(c => c.Query<int>(
                        "SELECT IdAssignedPlaylist FROM Monitors WHERE MachinePhysicalAddress = @PhysicalAddress AND MonitorHandler = @MonitorHandler AND IdAssignedPlaylist IS NOT NULL", key)
                    .Select(id => PlaylistService.Load(c, id)).FirstOrDefault());
                if (playlist != null && isLeadItem != null)
                {
                    playlist.PlaylistItems = isLeadItem.Value ? playlist.PlaylistItems.Take(1).ToList() : playlist.PlaylistItems.Skip(1).ToList();
                }

                if (playlist != null && (isLeadItem == null || playlist.PlaylistItems.Count > 0))
                {
                    await ChangeScreenAsync(_hubContext, key.PhysicalAddress, key.MonitorHandler, playlist);
                    if (timerInterval != null)
                    {
                        await HandleTimerOnPlaylistAsync(timerInterval.Value, TimerAction.Start, key);
                    }
                }
            }
        }

        private async Task<IEnumerable<MonitorKey>> AssignedMonitorsAsync(IEnumerable<int> playlistsIds)
        {
            var ids = playlistsIds.ToList();
            return (await _unitOfWork.MonitorsRepository.GetByUserAsync(_currentUser.UserId.Value, false))
                .Where(m => m.IdAssignedPlaylist != null && ids.Contains(m.IdAssignedPlaylist.Value))
                .Select(m => new MonitorKey { PhysicalAddress = m.MachinePhysicalAddress, MonitorHandler = m.MonitorHandler }).ToList();
        }

        /// <summary>
        /// The user the button's key names, if the secret is the user's password or one of the user's API tokens.
        /// </summary>
        private string ButtonUser(string apiKey)
        {
            var separator = (apiKey ?? string.Empty).IndexOf(':');
            var user = separator < 0 ? default : Query(c => c.Query<(string Id, string PasswordHash)>(
                "SELECT Id, PasswordHash FROM AspNetUsers WHERE (UserName = @name OR Email = @name) AND IsActive = 1", new { name = apiKey.Substring(0, separator) }).FirstOrDefault());
            var secret = separator < 0 ? null : apiKey.Substring(separator + 1);
            var hasher = new PasswordHasher();
            var hashes = user.Id == null ? new string[0] : new[] { user.PasswordHash }.Concat(_unitOfWork.UserRepository.GetUserApiTokensAsync(user.Id).Result.Select(t => t.ApiTokenHash));
            if (!hashes.Any(h => h != null && hasher.VerifyHashedPassword(h, secret) == PasswordVerificationResult.Success))
            {
                throw new AccessRestrictedException(ExceptionMessagesWebConstants.YouHaveNotPermissionToPerformAction);
            }

            return user.Id;
        }
    }
}
