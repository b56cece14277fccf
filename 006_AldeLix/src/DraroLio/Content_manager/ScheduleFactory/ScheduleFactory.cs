/*
 * Maps each supported ScheduleType to a function that builds a fresh scheduler for it. Create
 * picks the one for a schedule and throws UnsupportedScheduleTypeException for any type not in the
 * map.
 */
using System;
using System.Collections.Generic;
using Zenlelin.Domain.Core.Entities;
using Zenlelin.Domain.Core.Enumerations;
using Zenlelin.Domain.Core.Exceptions;
using AldeLix.DraroLio.Content_manager.ScheduleFactory.Actions;
using AldeLix.DraroLio.Content_manager.ScheduleFactory.Interfaces;

namespace AldeLix.DraroLio.Content_manager.ScheduleFactory
{
    public static class ScheduleFactory
    {
        /// <summary>
        /// Filled only in the static constructor and only read afterwards; the lambdas ignore their
        /// Schedule argument.
        /// </summary>
        private static readonly Dictionary<ScheduleType, Func<Schedule, IScheduler>> Map;

        #region Constructors


        static ScheduleFactory()
        {
            Map = new Dictionary<ScheduleType, Func<Schedule, IScheduler>>
            {
                [ScheduleType.Daily] = x => new DailyScheduler(),
                [ScheduleType.Weekly] = x => new WeeklyScheduler(),
                [ScheduleType.DatePeriod] = x => new DateScheduler()
            };
        }

        #endregion

        #region Methods

        private static Func<Schedule, IScheduler> GetScheduler(ScheduleType type)
        {
            // A missing key leaves scheduler null rather than throwing, so Create can raise the
            // domain exception instead.
            Map.TryGetValue(type, out var scheduler);
            return scheduler;
        }

        public static IScheduler Create(Schedule schedule)
        {
            // The stored value is read as the enum, so a number with no named member reaches the
            // lookup and fails there.
            var create = GetScheduler(schedule.ScheduleType);
            if (create == null) throw new UnsupportedScheduleTypeException(schedule.ScheduleType);

            // Each call returns a new instance; the three schedulers keep no state between calls.
            return create(schedule);
        }
        #endregion
    }
}
