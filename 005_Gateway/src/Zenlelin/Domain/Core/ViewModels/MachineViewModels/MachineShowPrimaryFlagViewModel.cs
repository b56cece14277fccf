namespace Zenlelin.Domain.Core.ViewModels.MachineViewModels
{
    /// <summary>
    /// Whether a machine marks its primary screen.
    /// </summary>
    public class MachineShowPrimaryFlagViewModel
    {
        public string PhysicalAddress { get; set; }

        public bool ShowPrimaryFlag { get; set; }
    }
}
