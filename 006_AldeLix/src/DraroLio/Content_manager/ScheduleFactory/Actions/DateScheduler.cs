using System;
using Zenlelin.Domain.Core.Entities;
using AldeLix.DraroLio.Content_manager.ScheduleFactory.Interfaces;
using AldeLix.DraroLio.Util;

namespace AldeLix.DraroLio.Content_manager.ScheduleFactory.Actions
{
    /// <summary>
    /// Covers a fixed date range and returns null once the range has ended or its last day's window
    /// has closed.
    /// </summary>
    public class DateScheduler : IScheduler
    {
        public Tuple<ScheduleTrigger, ScheduleTrigger> CreateNextTriggers(Schedule item)
        {
            DateTime startDate;

            // Compares dates only, so the last day of the range still counts as active until
            // midnight.
            if (item.EndDate.Value.Date < DateTime.Now.Date)
                return null;

            // The all-day start trigger uses StartDate even when that date is in the past; callers
            // receive a start time that may already have passed.
            startDate = item.StartDate.Value;
            if (item.AllDay)
            {
                var startTrigger = new ScheduleTrigger
                {
                    Schedule = item,
                    TokenEvent = TokenEvent.Start,
                    TriggerTime = new DateTime(startDate.Year, startDate.Month, startDate.Day, 0, 0, 0)
                };
                // Stops at 23:59:00 on the last day, not at midnight, so the stop trigger stays on
                // EndDate.
                var stopTrigger = new ScheduleTrigger
                {
                    Schedule = item,
                    TokenEvent = TokenEvent.Stop,
                    TriggerTime = new DateTime(item.EndDate.Value.Year, item.EndDate.Value.Month, item.EndDate.Value.Day,
                        23, 59, 0)
                };

                return new Tuple<ScheduleTrigger, ScheduleTrigger>(startTrigger, stopTrigger);
            }
            else
            {
                // A timed window falls on StartDate while the range has not begun, else on today,
                // or on the next day once today's end time has passed; past EndDate there is none,
                // and null is returned. A window that spans midnight (end before start) stops on
                // the day after its start.
                var spansMidnight = item.EndTime < item.StartTime;
                var date = item.StartDate.Value.Date > DateTime.Today ? item.StartDate.Value.Date
                    : DateTime.Today.AddDays(!spansMidnight && item.EndTime < DateTime.Now.TimeOfDay ? 1 : 0);
                if (date > item.EndDate.Value.Date)
                    return null;

                var stopDate = date.AddDays(spansMidnight ? 1 : 0);
                var startTrigger = new ScheduleTrigger
                {
                    Schedule = item,
                    TokenEvent = TokenEvent.Start,
                    TriggerTime = new DateTime(date.Year, date.Month, date.Day,
                        item.StartTime.Value.Hours, item.StartTime.Value.Minutes, item.StartTime.Value.Seconds)
                };
                var stopTrigger = new ScheduleTrigger
                {
                    Schedule = item,
                    TokenEvent = TokenEvent.Stop,
                    TriggerTime = new DateTime(stopDate.Year, stopDate.Month, stopDate.Day,
                        item.EndTime.Value.Hours, item.EndTime.Value.Minutes, item.EndTime.Value.Seconds)
                };

                return new Tuple<ScheduleTrigger, ScheduleTrigger>(startTrigger, stopTrigger);
            }
        }
    }
}
