/*
 * Formats an hour and minute as a time span using StaticData.TimeSpanFormat.
 */
using RenmeMex.Service.AutoShutdown;
using System;

namespace RenmeMex.Service.Extensions
{
    public static class TimeSpanExtension
    {
        public static string FormatToGeneralString(int hour, int minute)
        {
            return new TimeSpan(hour, minute, 0).ToString(StaticData.TimeSpanFormat);
        }
    }
}
