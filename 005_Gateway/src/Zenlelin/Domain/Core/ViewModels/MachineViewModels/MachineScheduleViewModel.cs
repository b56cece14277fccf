namespace Zenlelin.Domain.Core.ViewModels.MachineViewModels
{
    /// <summary>
    /// A power schedule for machines.
    /// </summary>
    public class MachineScheduleViewModel
    {
    }
}
