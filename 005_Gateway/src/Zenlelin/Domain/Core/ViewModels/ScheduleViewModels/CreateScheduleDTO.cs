namespace Zenlelin.Domain.Core.ViewModels.ScheduleViewModels
{
    /// <summary>
    /// A new schedule.
    /// </summary>
    public class CreateScheduleDTO
    {
    }
}
