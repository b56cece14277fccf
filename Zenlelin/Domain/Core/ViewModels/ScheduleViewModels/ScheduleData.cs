using Zenlelin.Domain.Core.Entities;

namespace Zenlelin.Domain.Core.ViewModels.ScheduleViewModels
{
    /// <summary>
    /// A machine's schedule as its service reports it, with the machine's physical address.
    /// </summary>
    public class ScheduleData : MachineSchedule
    {
        public string PhysicalAddress { get; set; }
    }
}
