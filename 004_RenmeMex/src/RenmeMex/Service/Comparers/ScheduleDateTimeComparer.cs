using System;
using System.Collections.Generic;

namespace RenmeMex.Service.Comparers
{
    public class ScheduleDateTimeComparer : IComparer<DateTime>
    {
        /// <summary>
        /// Compares time of day only, returning -1, 0 or 1. Date, seconds and milliseconds are
        /// ignored, so 08:30:59 on any day equals 08:30:00.
        /// </summary>
        public int Compare(DateTime time1, DateTime time2)
        {
            var result = 0;
            if (time1.Hour < time2.Hour)
            {
                result = -1;
            }
            else if (time1.Hour > time2.Hour)
            {
                result = 1;
            }
            else if (time1.Minute < time2.Minute)
            {
                result = -1;
            }
            else if (time1.Minute > time2.Minute)
            {
                result = 1;
            }

            return result;
        }
    }
}
