namespace Zenlelin.Domain.Core.ViewModels.AdbViewModels
{
    /// <summary>
    /// An Android device by its machine and IP address.
    /// </summary>
    public class PhysicalAddressIpAddressViewModel
    {
        public string PhysicalAddress { get; set; }

        public string IpAddress { get; set; }
    }
}
