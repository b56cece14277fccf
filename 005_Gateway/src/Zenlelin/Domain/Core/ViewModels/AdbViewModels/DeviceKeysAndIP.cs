using System.Collections.Generic;

namespace Zenlelin.Domain.Core.ViewModels.AdbViewModels
{
    /// <summary>
    /// Device keys and the IP addresses of their devices, in the same order.
    /// </summary>
    public class DeviceKeysAndIP
    {
        public List<string> DeviceKeys { get; set; }

        public List<string> DeviceIPs { get; set; }
    }
}
