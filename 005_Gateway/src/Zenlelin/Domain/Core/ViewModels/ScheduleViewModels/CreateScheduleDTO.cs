using Zenlelin.Domain.Core.Entities;

namespace Zenlelin.Domain.Core.ViewModels.ScheduleViewModels
{
    /// <summary>
    /// A new schedule: a playlist on a monitor (the machine's physical address and the schedule's MonitorHandler),
    /// on or off.
    /// </summary>
    public class CreateScheduleDTO : Schedule
    {
        public string PhysicalAddress { get; set; }

        public int PlaylistId { get; set; }

        public bool IsActive { get; set; } = true;
    }
}
