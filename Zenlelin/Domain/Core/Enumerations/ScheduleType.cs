/*
 * Three schedule types; Daily is 0, so it is also the value of an unset field.
 */
namespace Zenlelin.Domain.Core.Enumerations
{
    public enum ScheduleType
    {
        Daily,
        Weekly,
        DatePeriod
    }
}
