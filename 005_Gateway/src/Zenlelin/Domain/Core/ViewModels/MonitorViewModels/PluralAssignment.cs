/*
 * Pairs one playlist id, which may be null, with the monitors it goes to; the monitor list starts
 * empty, not null.
 */
using System.Collections.Generic;
using Zenlelin.Domain.Core.Common.MonitorKey;

namespace Zenlelin.Domain.Core.ViewModels.MonitorViewModels
{
    /// <summary>
    /// Playlists assigned to monitors.
    /// </summary>
    public class PluralAssignment
    {
        public int? PlaylistId { get; set; }

        public List<MonitorKey> Monitors { get; set; } = new List<MonitorKey>();
    }
}
