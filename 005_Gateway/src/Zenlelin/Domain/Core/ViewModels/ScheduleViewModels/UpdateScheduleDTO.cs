namespace Zenlelin.Domain.Core.ViewModels.ScheduleViewModels
{
    /// <summary>
    /// A schedule's change.
    /// </summary>
    public class UpdateScheduleDTO
    {
    }
}
