using System.Collections.Generic;

namespace Zenlelin.Domain.Core.ViewModels.MachineViewModels
{
    /// <summary>
    /// The windows open on a machine, for the user who asked.
    /// </summary>
    public class MachineWindowsInfoViewModel
    {
        public string UserId { get; set; }

        public string PhysicalAddress { get; set; }

        public List<string> Windows { get; set; } = new List<string>();
    }
}
