using System;
using Zenlelin.Domain.Core.Entities;
using AldeLix.DraroLio.Content_manager.ScheduleFactory.Interfaces;
using AldeLix.DraroLio.Util;

namespace AldeLix.DraroLio.Content_manager.ScheduleFactory.Actions
{
    /// <summary>
    /// For all-day items, returns a start trigger at the current moment and a null stop trigger, so
    /// callers must accept a null Item2.
    /// </summary>
    public class DailyScheduler : IScheduler
    {
        public Tuple<ScheduleTrigger, ScheduleTrigger> CreateNextTriggers(Schedule item)
        {
            if (item.AllDay)
            {
                var startTrigger = new ScheduleTrigger
                {
                    Schedule = item,
                    TokenEvent = TokenEvent.Start,
                    TriggerTime = DateTime.Now
                };

                ScheduleTrigger stopTrigger = null;

                return new Tuple<ScheduleTrigger, ScheduleTrigger>(startTrigger, stopTrigger);
            }
            else
            {
                var now = DateTime.Now;
                // Moves to tomorrow once today's end time has passed. Example: at 22:00 with
                // 08:00–18:00, both triggers fall tomorrow; at 10:00 they stay today, so the start
                // trigger may already be in the past. A window that spans midnight (end before
                // start) starts a day earlier and stops on the day after its start: with
                // 22:00–06:00 it runs from yesterday 22:00 at 03:00, and from today 22:00 at 12:00.
                var spansMidnight = item.EndTime < item.StartTime;
                var nextDate = (now.TimeOfDay > item.EndTime
                    ? now.AddDays(1)
                    : now).AddDays(spansMidnight ? -1 : 0);
                var stopDate = nextDate.AddDays(spansMidnight ? 1 : 0);

                var startTrigger = new ScheduleTrigger
                {
                    Schedule = item,
                    TokenEvent = TokenEvent.Start,
                    TriggerTime = new DateTime(nextDate.Year, nextDate.Month, nextDate.Day,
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
