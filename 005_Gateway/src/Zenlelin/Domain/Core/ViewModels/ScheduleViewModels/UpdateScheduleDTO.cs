namespace Zenlelin.Domain.Core.ViewModels.ScheduleViewModels
{
    /// <summary>
    /// A schedule's change (by its Id); it stays on its monitor.
    /// </summary>
    public class UpdateScheduleDTO : CreateScheduleDTO
    {
    }
}
