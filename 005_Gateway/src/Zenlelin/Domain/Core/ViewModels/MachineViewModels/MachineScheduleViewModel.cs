using System.Collections.Generic;
using Zenlelin.Domain.Core.Common.Attributes;
using Zenlelin.Domain.Core.Entities;

namespace Zenlelin.Domain.Core.ViewModels.MachineViewModels
{
    /// <summary>
    /// A power schedule for machines: the schedule each machine's service is given, and the machines.
    /// </summary>
    public class MachineScheduleViewModel : MachineSchedule
    {
        [MachineAddressList]
        public List<string> MachineAddresses { get; set; }
    }
}
