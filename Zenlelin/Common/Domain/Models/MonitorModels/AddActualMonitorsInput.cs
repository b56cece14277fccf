namespace Zenlelin.Common.Domain.Models.MonitorModels
{
    /// <summary>
    /// A monitor connected to the machine, with its position.
    /// </summary>
    public class AddActualMonitorsInput
    {
        public string MonitorUniqueKey { get; set; }

        public int BoundX { get; set; }

        public int BoundY { get; set; }
    }
}
