using System.Collections.Generic;

namespace Zenlelin.Common.Domain.Models.WallsModels
{
    /// <summary>
    /// Monitors joined into one group (a wall or a mirror group) under one index.
    /// </summary>
    public class AdjustedMonitorsGroup
    {
        public List<WallMonitor> Monitors { get; set; } = new List<WallMonitor>();

        public int WallIndex { get; set; }

        public int GroupId { get; set; }

        public int? Width { get; set; }

        public int? Height { get; set; }

        public int ResolutionWidth { get; set; }

        public int ResolutionHeight { get; set; }
    }
}
