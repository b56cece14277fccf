using System;

namespace Zenlelin.Domain.Core.ViewModels.ScheduleViewModels
{
    /// <summary>
    /// The machine's action times on one day of the week.
    /// </summary>
    public class MachineDailyScheduleViewModel : MachineActionTimes
    {
        public DayOfWeek DayOfWeek { get; set; }
    }
}
