using System.Collections.Generic;

namespace Zenlelin.Domain.Core.ViewModels.MonitorViewModels
{
    /// <summary>
    /// A monitor whose snapshot resolution is reset.
    /// </summary>
    public class ResetMonitorImageResolutionViewModel
    {
        public string PhysicalAddress { get; set; }

        public List<string> MonitorHandlers { get; set; } = new List<string>();
    }
}
