namespace Zenlelin.Domain.Core.Entities
{
    /// <summary>
    /// A screen of a machine, known by the machine's physical address and the screen's handler.
    /// </summary>
    public class Monitor
    {
        public string MachinePhysicalAddress { get; set; }

        public string MonitorHandler { get; set; }
    }
}
