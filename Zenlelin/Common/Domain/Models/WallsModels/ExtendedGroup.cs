using System.Collections.Generic;

namespace Zenlelin.Common.Domain.Models.WallsModels
{
    /// <summary>
    /// Monitors that extend the desktop one by one, in no wall or mirror group.
    /// </summary>
    public class ExtendedGroup
    {
        public List<WallMonitor> Monitors { get; set; } = new List<WallMonitor>();
    }
}
