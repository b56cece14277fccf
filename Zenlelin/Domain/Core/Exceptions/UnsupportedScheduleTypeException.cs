/*
 * Exception naming a ScheduleType that the caller cannot handle, with a message such as
 * "Unsupported schedule type: Weekly".
 */
using System;
using Zenlelin.Domain.Core.Enumerations;

namespace Zenlelin.Domain.Core.Exceptions
{
    public class UnsupportedScheduleTypeException : Exception
    {
        public UnsupportedScheduleTypeException(ScheduleType scheduleType)
            : base($"Unsupported schedule type: {scheduleType}")
        {
        }
    }
}
