/*
 * Names a monitor by machine physical address plus handler, the pair monitors are keyed by, and
 * carries its new start options.
 */
using Zenlelin.Domain.Core.Enumerations;

namespace Zenlelin.Domain.Core.ViewModels.MonitorViewModels
{
    /// <summary>
    /// A monitor's start options.
    /// </summary>
    public class UpdateMonitorStartOptionsViewModel
    {
        public string MachinePhysicalAddress { get; set; }

        public string MonitorHandler { get; set; }

        public StartOptions StartOptions { get; set; }
    }
}
