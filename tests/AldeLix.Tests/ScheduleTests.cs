using System;
using AldeLix.DraroLio.Content_manager.ScheduleFactory;
using AldeLix.DraroLio.Util;
using Xunit;
using Zenlelin.Domain.Core.Entities;
using Zenlelin.Domain.Core.Enumerations;

namespace AldeLix.Tests
{
    public class ScheduleTests
    {
        /// <summary>
        /// A weekly window that has ended today next plays on the same day a week later.
        /// </summary>
        [Fact]
        public void WeeklyScheduleMovesPastTodaysEndedWindow()
        {
            var today = DateTime.Today;
            var schedule = new Schedule
            {
                ScheduleType = ScheduleType.Weekly,
                DaysOfWeek = ((int)today.DayOfWeek).ToString(),
                StartTime = TimeSpan.Zero,
                EndTime = TimeSpan.Zero
            };

            var triggers = ScheduleFactory.Create(schedule).CreateNextTriggers(schedule);

            Assert.Equal(TokenEvent.Start, triggers.Item1.TokenEvent);
            Assert.Equal(today.AddDays(7), triggers.Item1.TriggerTime);
            Assert.Equal(today.AddDays(7), triggers.Item2.TriggerTime);
        }

        /// <summary>
        /// A window from 23:00 to 01:00 stops two hours after it starts, on the next day.
        /// </summary>
        [Theory]
        [InlineData(ScheduleType.Daily)]
        [InlineData(ScheduleType.Weekly)]
        public void WindowSpanningMidnightStopsTheNextDay(ScheduleType type)
        {
            var schedule = new Schedule
            {
                ScheduleType = type,
                DaysOfWeek = "0,1,2,3,4,5,6",
                StartTime = new TimeSpan(23, 0, 0),
                EndTime = new TimeSpan(1, 0, 0)
            };

            var triggers = ScheduleFactory.Create(schedule).CreateNextTriggers(schedule);

            Assert.Equal(TimeSpan.FromHours(2), triggers.Item2.TriggerTime - triggers.Item1.TriggerTime);
            Assert.True(triggers.Item2.TriggerTime > DateTime.Now);
        }

        /// <summary>
        /// A timed date period plays inside its range: from its first day when that is still ahead, and on
        /// the next day once today's window has closed.
        /// </summary>
        [Fact]
        public void DatePeriodWindowFallsInsideItsRange()
        {
            var today = DateTime.Today;
            var ahead = new Schedule { ScheduleType = ScheduleType.DatePeriod, StartDate = today.AddDays(3), EndDate = today.AddDays(5), StartTime = new TimeSpan(8, 0, 0), EndTime = new TimeSpan(9, 0, 0) };
            var closedToday = new Schedule { ScheduleType = ScheduleType.DatePeriod, StartDate = today, EndDate = today.AddDays(5), StartTime = TimeSpan.Zero, EndTime = TimeSpan.FromSeconds(1) };

            var aheadTriggers = ScheduleFactory.Create(ahead).CreateNextTriggers(ahead);
            var closedTodayTriggers = ScheduleFactory.Create(closedToday).CreateNextTriggers(closedToday);

            Assert.Equal(today.AddDays(3).AddHours(8), aheadTriggers.Item1.TriggerTime);
            Assert.Equal(today.AddDays(3).AddHours(9), aheadTriggers.Item2.TriggerTime);
            Assert.Equal(today.AddDays(1), closedTodayTriggers.Item1.TriggerTime);
        }
    }
}
