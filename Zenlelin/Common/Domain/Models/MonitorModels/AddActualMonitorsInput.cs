namespace Zenlelin.Common.Domain.Models.MonitorModels
{
    /// <summary>
    /// A monitor connected to the machine, with its position.
    /// </summary>
    public class AddActualMonitorsInput
    {
        public string MonitorUniqueKey { get; set; }

        public string BoundX { get; set; }

        public string BoundY { get; set; }
    }
}
