namespace Zenlelin.Domain.Core.ViewModels.AndroidViewModels
{
    /// <summary>
    /// A device to connect to a machine: the machine, and the device's IP address.
    /// </summary>
    public class ConnectDeviceViewModel
    {
        public string PhysicalAddress { get; set; }

        public string IpAddress { get; set; }
    }
}
