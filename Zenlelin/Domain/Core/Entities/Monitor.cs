using Zenlelin.Domain.Core.Enumerations;

namespace Zenlelin.Domain.Core.Entities
{
    /// <summary>
    /// A screen of a machine, known by the machine's physical address and the screen's handler.
    /// </summary>
    public class Monitor
    {
        public string MachinePhysicalAddress { get; set; }

        public string MonitorHandler { get; set; }

        public string MonitorTitle { get; set; }

        public string DesktopVersion { get; set; }

        public bool IsPrimary { get; set; }

        public StartOptions StartOptions { get; set; }

        public int? IdAssignedPlaylist { get; set; }

        public Playlist AssignedPlaylist { get; set; }

        public string ScreenUniqueId { get; set; }

        public string DuplicatedDeviceId { get; set; }
    }
}
