using System.Collections.Generic;

namespace Zenlelin.Domain.Core.ViewModels.AdbViewModels
{
    /// <summary>
    /// A device to remove from the lists of machines.
    /// </summary>
    public class RemoveDeviceFromListViewModel
    {
        public string IpAddress { get; set; }

        public List<string> PhysicalAddresses { get; set; }
    }
}
