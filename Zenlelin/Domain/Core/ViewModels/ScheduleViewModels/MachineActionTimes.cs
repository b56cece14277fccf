namespace Zenlelin.Domain.Core.ViewModels.ScheduleViewModels
{
    /// <summary>
    /// The times of a machine's scheduled actions; a null hour or minute means no such action.
    /// </summary>
    public class MachineActionTimes
    {
        public int? RestartTimeHour { get; set; }
        public int? RestartTimeMinute { get; set; }
        public int? ShutdownTimeHour { get; set; }
        public int? ShutdownTimeMinute { get; set; }
        public int? RestartAppTimeHour { get; set; }
        public int? RestartAppTimeMinute { get; set; }
        public int? DisplaysOffTimeHour { get; set; }
        public int? DisplaysOffTimeMinute { get; set; }
        public int? DisplaysOnTimeHour { get; set; }
        public int? DisplaysOnTimeMinute { get; set; }
    }
}
