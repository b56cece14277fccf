/*
 * Identifies one monitor by its machine's physical address and its handler, and carries the new
 * title for it.
 */
namespace Zenlelin.Domain.Core.ViewModels.MonitorViewModels
{
    /// <summary>
    /// A monitor's new title.
    /// </summary>
    public class UpdateMonitorTitleViewModel
    {
        public string MachinePhysicalAddress { get; set; }

        public string MonitorHandler { get; set; }

        public string Title { get; set; }
    }
}
