namespace Zenlelin.Domain.Core.ViewModels.AndroidViewModels
{
    /// <summary>
    /// A device to connect to a machine.
    /// </summary>
    public class ConnectDeviceViewModel
    {
    }
}
