namespace Zenlelin.Domain.Core.ViewModels.ScheduleViewModels
{
    /// <summary>
    /// A new schedule for several monitors.
    /// </summary>
    public class CreateSheduleForListOfMonitorDTO
    {
    }
}
