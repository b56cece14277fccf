namespace Zenlelin.Domain.Core.ViewModels.MachineViewModels
{
    /// <summary>
    /// A user's location.
    /// </summary>
    public class UpdateUserLocationViewModel
    {
    }
}
