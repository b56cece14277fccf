using System;

namespace Zenlelin.Domain.Core.ViewModels.AdbViewModels
{
    /// <summary>
    /// One Android device whose Spacedesk configuration is updated.
    /// </summary>
    public class UpdateConfigurationDeviceViewModel
    {
        public string IpAddress { get; set; }

        public Guid DeviceKey { get; set; }
    }
}
