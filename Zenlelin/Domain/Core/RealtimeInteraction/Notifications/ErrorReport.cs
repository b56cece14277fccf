using Zenlelin.Domain.Core.Enumerations;

namespace Zenlelin.Domain.Core.RealtimeInteraction.Notifications
{
    /// <summary>
    /// An error a machine reports, for the whole machine or for one of its monitors.
    /// </summary>
    public class ErrorReport
    {
        public string PhysicalAddress { get; set; }

        public string MonitorHandler { get; set; }

        public string MachineTitle { get; set; }

        public string MonitorTitle { get; set; }

        public ErrorType ErrorType { get; set; }

        public string Message { get; set; }

        public System.Exception Exception { get; set; }
    }
}
