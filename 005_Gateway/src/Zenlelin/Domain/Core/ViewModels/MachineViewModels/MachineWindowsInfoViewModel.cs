namespace Zenlelin.Domain.Core.ViewModels.MachineViewModels
{
    /// <summary>
    /// The windows open on a machine.
    /// </summary>
    public class MachineWindowsInfoViewModel
    {
    }
}
