/*
 * Two states a schedule can be in: InProccess (0, the default) or Completed.
 */
namespace Zenlelin.Domain.Core.Enumerations
{
    public enum ScheduleState
    {
        InProccess,
        Completed
    }
}
