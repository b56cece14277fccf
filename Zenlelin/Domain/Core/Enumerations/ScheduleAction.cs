/*
 * Four things that can be done to a schedule: create, update, turn on and turn off.
 */
namespace Zenlelin.Domain.Core.Enumerations
{
    public enum ScheduleAction
    {
        Create,
        Update,
        TurnOn,
        TurnOff
    }
}
