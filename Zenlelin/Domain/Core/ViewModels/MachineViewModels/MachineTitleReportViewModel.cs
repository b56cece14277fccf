namespace Zenlelin.Domain.Core.ViewModels.MachineViewModels
{
    /// <summary>
    /// A machine's new title.
    /// </summary>
    public class MachineTitleReportViewModel
    {
        public string PhysicalAddress { get; set; }

        public string Title { get; set; }
    }
}
