namespace Zenlelin.Domain.Core.ViewModels
{
    /// <summary>
    /// A machine's location change.
    /// </summary>
    public class EditLocationViewModel
    {
        public string MachineAddress { get; set; }

        public string LocationName { get; set; }
    }
}
