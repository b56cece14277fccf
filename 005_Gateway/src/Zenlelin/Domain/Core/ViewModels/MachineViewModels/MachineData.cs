namespace Zenlelin.Domain.Core.ViewModels.MachineViewModels
{
    /// <summary>
    /// What a machine's service reports about the machine (the fields of its ClientData).
    /// </summary>
    public class MachineData
    {
        public string AvailableRaw { get; set; }

        public string BuildNumber { get; set; }

        public string ClientUpTime { get; set; }

        public string CpuUsage { get; set; }

        public string CurrentTimeZone { get; set; }

        public string DrivesAvailableFreeSpace { get; set; }

        public string HostName { get; set; }

        public string IpAddress { get; set; }

        public string PhysicalAddress { get; set; }

        public string OsName { get; set; }

        public string VideoControllerInfo { get; set; }
    }
}
