using System;

namespace Zenlelin.Domain.Core.ViewModels.ScheduleViewModels
{
    /// <summary>
    /// Filter of a timeline search: the days from the start date to the end date.
    /// </summary>
    public class TimelineRequestParameters
    {
        public DateTime StartDate { get; set; }

        public DateTime EndDate { get; set; }
    }
}
