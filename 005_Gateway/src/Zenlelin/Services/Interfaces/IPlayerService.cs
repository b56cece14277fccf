/*
 * Declares playback commands. Most target monitors by MonitorKey, while the FromButton members
 * take a physical address or tag id together with an apiKey string.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Zenlelin.Domain.Core.Common.MonitorKey;
using Zenlelin.Domain.Core.Enumerations;
using Zenlelin.Domain.Core.ViewModels.MonitorViewModels;
using Zenlelin.Domain.Core.ViewModels.PlaylistViewModels;

namespace Zenlelin.Services.Interfaces
{
    /// <summary>
    /// Playback on monitors: start, stop, step, clean, refresh, timers.
    /// </summary>
    public interface IPlayerService
    {
        Task StartPlaylist(StartPlaylistViewModel model);

        Task StartItemsOnMonitorFromButtonAsync(string machinePhysicalAddress, string apiKey, bool isLeadItem);

        Task StartItemsOnMonitorTagFromButtonAsync(int monitorTagId, string apiKey, bool isLeadItem);

        /// <summary>
        /// All three optional values come before the params array, so passing keys positionally
        /// needs them first, for example (null, null, null, key).
        /// </summary>
        Task StartAssignedPlaylistAsync(TimeSpan? timerInterval = null, int? delay = null, int? monitorTagId = null, params MonitorKey[] keys);

        /// <summary>
        /// Calling with no keys passes an empty array.
        /// </summary>
        Task StopPlaylist(params MonitorKey[] keys);

        Task CleanMonitor(CleanViewModel model);

        Task RefreshContent(MonitorKey key);

        Task PlayForward(MonitorKey key);

        Task PlayForwardFromButtonAsync(string machinePhysicalAddress, string monitorHandler, string apiKey);

        Task PlayBackward(MonitorKey key);

        Task StartPlaylistOnAllAssignedMonitors(int playlistId);

        /// <summary>
        /// Takes many playlist ids, while starting takes a single one.
        /// </summary>
        Task StopPlaylistsOnAllAssignedMonitorsAsync(IEnumerable<int> playlistsIds);

        Task HandleTimerOnPlaylistAsync(TimeSpan timerInterval, TimerAction timerAction, MonitorKey key);
    }
}
