/*
 * Finds the next day whose weekday is in the schedule's set and builds start and stop triggers for
 * it, either all-day from 00:00 to 23:59 or at the schedule's own times. The search starts from
 * today, or from yesterday while a window that spans midnight is still open. It skips today if
 * today's window has ended, then steps forward one day at a time. Any exception yields null
 * instead of triggers.
 */
using System;
using Zenlelin.Domain.Core.Entities;
using AldeLix.DraroLio.Content_manager.ScheduleFactory.Interfaces;
using AldeLix.DraroLio.Util;

namespace AldeLix.DraroLio.Content_manager.ScheduleFactory.Actions
{
    public class WeeklyScheduler : IScheduler
    {
        public Tuple<ScheduleTrigger, ScheduleTrigger> CreateNextTriggers(Schedule item)
        {
            try
            {
                var now = DateTime.Now;
                // These values are compared with (int)DayOfWeek, so they follow its numbering,
                // from Sunday = 0 to Saturday = 6.
                var daysOfWeek = item.GetDaysOfWeek();

                // A window that spans midnight (end before start) stops on the day after its start,
                // so before its end time the search starts from yesterday's window, and today's
                // window has not passed at any later hour.
                var spansMidnight = !item.AllDay && item.EndTime < item.StartTime;
                var nextDate = spansMidnight && now.TimeOfDay <= item.EndTime ? now.AddDays(-1) : now;
                // Only the first candidate day can be rejected for its time, because the loop
                // clears the flag after its first step and later days lie wholly ahead. If EndTime
                // is null, the lifted comparison is false, so today stays a candidate.
                var isPastEndTime = !spansMidnight && nextDate.TimeOfDay > item.EndTime;
                // Example: days Monday and Wednesday, 08:00–18:00, and Monday at 19:00. Monday is
                // past its end, Tuesday is not in the set, so the triggers fall on Wednesday 08:00
                // and 18:00.
                while (!daysOfWeek.Contains((int) nextDate.DayOfWeek) || isPastEndTime)
                {
                    nextDate = nextDate.AddDays(1);
                    isPastEndTime = false;
                }

                if (item.AllDay)
                {
                    var startTrigger = new ScheduleTrigger
                    {
                        Schedule = item,
                        TokenEvent = TokenEvent.Start,
                        TriggerTime = new DateTime(nextDate.Year, nextDate.Month, nextDate.Day,
                            0, 0, 0)
                    };
                    var stopTrigger = new ScheduleTrigger
                    {
                        Schedule = item,
                        TokenEvent = TokenEvent.Stop,
                        TriggerTime = new DateTime(nextDate.Year, nextDate.Month, nextDate.Day,
                            23, 59, 0)
                    };

                    return new Tuple<ScheduleTrigger, ScheduleTrigger>(startTrigger, stopTrigger);
                }
                else
                {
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
            catch (Exception)
            {
                // This covers, for example, a null StartTime or EndTime read through .Value on a
                // timed schedule.
                return null;
            }
        }
    }
}
