using System.Collections.Generic;

namespace Zenlelin.Domain.Core.ViewModels.AdbViewModels
{
    /// <summary>
    /// A Spacedesk configuration for all devices of a machine.
    /// </summary>
    public class UpdateConfigurationForAllDevicesViewModel
    {
        public string PhysicalAddress { get; set; }

        public string ServerIp { get; set; }

        public List<UpdateConfigurationDeviceViewModel> Devices { get; set; }
    }
}
