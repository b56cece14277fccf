using System.Collections.Generic;

namespace Zenlelin.Domain.Core.Entities
{
    /// <summary>
    /// A display machine running the desktop client, with its monitors.
    /// </summary>
    public class Machine
    {
        public string PhysicalAddress { get; set; }

        public string Title { get; set; }

        public string Version { get; set; }

        public string HostName { get; set; }

        public string IpAddress { get; set; }

        public string UserId { get; set; }

        public int? CategoryId { get; set; }

        public bool ShowPrimaryFlag { get; set; }

        public List<Monitor> Monitors { get; set; } = new List<Monitor>();
    }
}
