using System.Collections.Generic;
using Zenlelin.Domain.Core.Entities;

namespace Zenlelin.Domain.Core.ViewModels.MachineViewModels
{
    /// <summary>
    /// What the Gateway sends a machine to synchronise: the active schedules and the monitors' profiles.
    /// </summary>
    public class MachineSynchPackage
    {
        public List<Schedule> ActiveSchedules { get; set; } = new List<Schedule>();

        public List<Monitor> MonitorProfiles { get; set; } = new List<Monitor>();
    }
}
