namespace Zenlelin.Domain.Core.Entities
{
    /// <summary>
    /// A monitor a user may access.
    /// </summary>
    public class UserMonitorRelation
    {
        public string MachinePhysicalAddress { get; set; }

        public string MonitorHandler { get; set; }

        public string UserId { get; set; }
    }
}
