using Zenlelin.Domain.Core.Entities;
using AldeLix.DraroLio.Util;
using System;

namespace AldeLix.DraroLio.Content_manager.ScheduleFactory.Interfaces
{
    /// <summary>
    /// Implementations return null when no next occurrence exists or on failure, and the stop
    /// trigger may be null for all-day daily items.
    /// </summary>
    public interface IScheduler
    {
        /// <summary>
        /// Берет Schedule по определённым правилам,
        /// и создает два триггера один для начала проигрывания контента, другой для останавления
        /// </summary>
        /// <param name="item"></param>
        /// <returns>двух ScheduleTrigger</returns>
        Tuple<ScheduleTrigger, ScheduleTrigger> CreateNextTriggers(Schedule item);
    }
}
