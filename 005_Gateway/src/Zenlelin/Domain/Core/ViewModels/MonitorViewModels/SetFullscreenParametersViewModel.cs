namespace Zenlelin.Domain.Core.ViewModels.MonitorViewModels
{
    /// <summary>
    /// Full-screen view parameters of a monitor.
    /// </summary>
    public class SetFullscreenParametersViewModel
    {
        public string PhysicalAddress { get; set; }

        public string MonitorHandler { get; set; }

        public bool IsFullscreen { get; set; }

        public int? RefreshRate { get; set; }
    }
}
