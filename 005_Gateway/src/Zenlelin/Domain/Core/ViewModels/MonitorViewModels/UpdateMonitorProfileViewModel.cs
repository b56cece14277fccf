using Zenlelin.Domain.Core.Enumerations;

namespace Zenlelin.Domain.Core.ViewModels.MonitorViewModels
{
    /// <summary>
    /// A monitor's profile: its title, start options and assigned playlist (none when null).
    /// </summary>
    public class UpdateMonitorProfileViewModel
    {
        public string MachinePhysicalAddress { get; set; }

        public string MonitorHandler { get; set; }

        public string MonitorTitle { get; set; }

        public StartOptions StartOptions { get; set; }

        public int? IdAssignedPlaylist { get; set; }
    }
}
