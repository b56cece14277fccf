namespace Zenlelin.Domain.Core.ViewModels.MonitorViewModels
{
    /// <summary>
    /// Monitors to clean.
    /// </summary>
    public class CleanViewModel
    {
        public string PhysicalAddress { get; set; }

        public string[] MonitorHandlers { get; set; }
    }
}
