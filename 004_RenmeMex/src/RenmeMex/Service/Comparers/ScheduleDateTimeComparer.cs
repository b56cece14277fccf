/*
 * Orders DateTime values by time of day alone, comparing the hour and then the minute and ignoring
 * the date, seconds and smaller parts.
 */
using System;
using System.Collections.Generic;
using RenmeMex.Service.Constants;

namespace RenmeMex.Service.Comparers
{
    public class ScheduleDateTimeComparer : IComparer<DateTime>
    {
        /// <summary>
        /// Returns -1, 0 or 1 from ServiceConstants. For example, 23:05 on Monday against 08:30 on
        /// Tuesday gives 1, and 08:30:10 against 08:30:50 gives 0.
        /// </summary>
        public int Compare(DateTime time1, DateTime time2)
        {
            var result = ServiceConstants.TwoDatesAreEqual;
            if (time1.Hour < time2.Hour)
            {
                result = ServiceConstants.FirstDateIsLowerThanSecondOne;
            }
            else if (time1.Hour > time2.Hour)
            {
                result = ServiceConstants.FirstDateIsGreaterThanSecondOne;
            }
            else if (time1.Minute < time2.Minute)
            {
                result = ServiceConstants.FirstDateIsLowerThanSecondOne;
            }
            else if (time1.Minute > time2.Minute)
            {
                result = ServiceConstants.FirstDateIsGreaterThanSecondOne;
            }

            return result;
        }
    }
}
