using System;
using Zenlelin.Domain.Core.Entities;
using AldeLix.DraroLio.Content_manager.ScheduleFactory.Interfaces;
using AldeLix.DraroLio.Util;

namespace AldeLix.DraroLio.Content_manager.ScheduleFactory.Actions
{
    /// <summary>
    /// Covers a fixed date range and returns null once the range has ended or today's window has
    /// closed.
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
                // Once today's end time has passed there is no trigger for the rest of the day,
                // and null is returned.
                if (item.EndTime < DateTime.Now.TimeOfDay)
                    return null;

                // Timed windows are always placed on today's date; the trigger times come only
                // from StartTime and EndTime.
                var startTrigger = new ScheduleTrigger
                {
                    Schedule = item,
                    TokenEvent = TokenEvent.Start,
                    TriggerTime = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day,
                        item.StartTime.Value.Hours, item.StartTime.Value.Minutes, item.StartTime.Value.Seconds)
                };
                var stopTrigger = new ScheduleTrigger
                {
                    Schedule = item,
                    TokenEvent = TokenEvent.Stop,
                    TriggerTime = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day,
                        item.EndTime.Value.Hours, item.EndTime.Value.Minutes, item.EndTime.Value.Seconds)
                };

                return new Tuple<ScheduleTrigger, ScheduleTrigger>(startTrigger, stopTrigger);
            }
        }
    }
}
