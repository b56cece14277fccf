using System.Collections.Generic;

namespace Zenlelin.Domain.Core.ViewModels.MachineViewModels
{
    /// <summary>
    /// Machines assigned to a device category.
    /// </summary>
    public class AssignDeviceToCategoryViewModel
    {
        public List<string> PhysicalAddresses { get; set; } = new List<string>();

        public int? CategoryId { get; set; }
    }
}
