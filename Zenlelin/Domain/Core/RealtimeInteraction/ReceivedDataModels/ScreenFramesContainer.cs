using System.Collections.Generic;

namespace Zenlelin.Domain.Core.RealtimeInteraction.ReceivedDataModels
{
    /// <summary>
    /// A machine's snapshot of all its screens.
    /// </summary>
    public class ScreenFramesContainer
    {
        public List<ClientScreen> Screens { get; set; }

        public string MachinePhysicalAddress { get; set; }

        public string MachineName { get; set; }
    }
}
