namespace Zenlelin.Domain.Core.Common.MonitorKey
{
    /// <summary>
    /// A monitor's key: its machine's physical address and its handler. The formatted string names the monitor's
    /// SignalR group and its image-cache entries.
    /// </summary>
    public class MonitorKey
    {
        public string PhysicalAddress { get; set; }

        public string MonitorHandler { get; set; }

        public static string CreateFormattedString(string physicalAddress, string monitorHandler)
        {
            return $"{physicalAddress}_{monitorHandler}";
        }
    }
}
