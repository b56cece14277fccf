namespace Zenlelin.Domain.Core.Enumerations.ScheduleEnums
{
    /// <summary>
    /// Daily: the schedule's own times hold every day. Weekly: each day takes the times of its entry in
    /// MachineDailySchedules.
    /// </summary>
    public enum MachineScheduleType
    {
        Daily,
        Weekly
    }
}
