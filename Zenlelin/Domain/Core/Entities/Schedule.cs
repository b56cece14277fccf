using System;
using System.Collections.Generic;
using System.Linq;
using Zenlelin.Domain.Core.Enumerations;

namespace Zenlelin.Domain.Core.Entities
{
    /// <summary>
    /// A playlist planned on a monitor: every day, on days of the week, or over a date period.
    /// </summary>
    public class Schedule
    {
        public int Id { get; set; }

        public string MonitorHandler { get; set; }

        public ScheduleType ScheduleType { get; set; }

        public bool AllDay { get; set; }

        public TimeSpan? StartTime { get; set; }

        public TimeSpan? EndTime { get; set; }

        public DateTime? StartDate { get; set; }

        public DateTime? EndDate { get; set; }

        /// <summary>
        /// Days of a weekly schedule, as DayOfWeek numbers separated by commas.
        /// </summary>
        public string DaysOfWeek { get; set; }

        public ScheduleState ScheduleStatus { get; set; }

        public Playlist Playlist { get; set; }

        public List<int> GetDaysOfWeek()
        {
            return (DaysOfWeek ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToList();
        }
    }
}
