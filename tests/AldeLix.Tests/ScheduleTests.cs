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
    }
}
