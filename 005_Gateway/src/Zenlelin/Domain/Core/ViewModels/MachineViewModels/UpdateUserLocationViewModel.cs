using System.Collections.Generic;

namespace Zenlelin.Domain.Core.ViewModels.MachineViewModels
{
    /// <summary>
    /// A user's locations: the machines shared with the user.
    /// </summary>
    public class UpdateUserLocationViewModel
    {
        public string UserId { get; set; }

        public List<string> PhysicalAddresses { get; set; } = new List<string>();
    }
}
