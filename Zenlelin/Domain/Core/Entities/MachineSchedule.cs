using System.Collections.Generic;
using Zenlelin.Domain.Core.Enumerations.ScheduleEnums;
using Zenlelin.Domain.Core.ViewModels.ScheduleViewModels;

namespace Zenlelin.Domain.Core.Entities
{
    /// <summary>
    /// The schedule a machine is given: shutdown, restart, client restart and display off/on times.
    /// </summary>
    public class MachineSchedule : MachineActionTimes
    {
        public MachineScheduleType ScheduleType { get; set; }
        public List<MachineDailyScheduleViewModel> MachineDailySchedules { get; set; }
    }
}
