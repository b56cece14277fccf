namespace Zenlelin.Domain.Core.ViewModels.MachineViewModels
{
    /// <summary>
    /// Machines assigned to a device category.
    /// </summary>
    public class AssignDeviceToCategoryViewModel
    {
    }
}
