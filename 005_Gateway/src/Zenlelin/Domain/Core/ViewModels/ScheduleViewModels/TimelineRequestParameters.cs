namespace Zenlelin.Domain.Core.ViewModels.ScheduleViewModels
{
    /// <summary>
    /// Filter of a timeline search.
    /// </summary>
    public class TimelineRequestParameters
    {
    }
}
