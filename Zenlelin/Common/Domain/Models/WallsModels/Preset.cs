/*
 * Holds one machine's monitor arrangement, in which each monitor sits in the extended group, a
 * wall or a mirror group.
 */
using System.Collections.Generic;
using System.Linq;

namespace Zenlelin.Common.Domain.Models.WallsModels
{
    /// <summary>
    /// A machine's monitor layout: its extended monitors, walls and mirror groups.
    /// </summary>
    public class Preset
    {
        public ExtendedGroup ExtendedGroup { get; set; } = new ExtendedGroup();

        public List<Wall> Walls { get; set; } = new List<Wall>();

        public List<MirrorGroup> MirrorGroups { get; set; } = new List<MirrorGroup>();

        public bool IsUpdated { get; set; }

        public int? Quality { get; set; }

        /// <summary>
        /// Searches the extended group first, then walls, then mirror groups. Returns the first
        /// monitor whose handler matches exactly, or null. A handler present twice yields the
        /// earliest one.
        /// </summary>
        public WallMonitor GetMonitorByMonitorHandler(string monitorHandler)
        {
            return ExtendedGroup.Monitors.Concat(Walls.SelectMany(wall => wall.Monitors))
                .Concat(MirrorGroups.SelectMany(mirrorGroup => mirrorGroup.Monitors))
                .FirstOrDefault(monitor => monitor.MonitorHandler == monitorHandler);
        }
    }
}
