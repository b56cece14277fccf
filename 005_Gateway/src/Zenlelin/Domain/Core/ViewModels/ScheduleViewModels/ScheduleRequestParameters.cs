namespace Zenlelin.Domain.Core.ViewModels.ScheduleViewModels
{
    /// <summary>
    /// Filter of a schedule search: the monitor (or the machine), the playlist, on or off; an empty one is no condition.
    /// </summary>
    public class ScheduleRequestParameters
    {
        public string PhysicalAddress { get; set; }

        public string MonitorHandler { get; set; }

        public int? PlaylistId { get; set; }

        public bool? IsActive { get; set; }
    }
}
