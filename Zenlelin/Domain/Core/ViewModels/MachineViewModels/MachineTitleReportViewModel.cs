/*
 * Carries a machine's physical address, its new title and a snapshot number. The parameterless
 * constructor leaves these null and 0 so they can be set by property, while the other constructor
 * sets all three at once.
 */
namespace Zenlelin.Domain.Core.ViewModels.MachineViewModels
{
    /// <summary>
    /// A machine's new title.
    /// </summary>
    public class MachineTitleReportViewModel
    {
        public MachineTitleReportViewModel()
        {
        }

        public MachineTitleReportViewModel(string physicalAddress, string title, int snapshot)
        {
            PhysicalAddress = physicalAddress;
            Title = title;
            Snapshot = snapshot;
        }

        public int Snapshot { get; set; }

        public string PhysicalAddress { get; set; }

        public string Title { get; set; }
    }
}
