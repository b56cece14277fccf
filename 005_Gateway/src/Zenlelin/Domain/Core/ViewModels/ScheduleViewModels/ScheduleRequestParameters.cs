namespace Zenlelin.Domain.Core.ViewModels.ScheduleViewModels
{
    /// <summary>
    /// Filter of a schedule search.
    /// </summary>
    public class ScheduleRequestParameters
    {
    }
}
