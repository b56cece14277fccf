namespace Zenlelin.Domain.Core.ViewModels.MonitorViewModels
{
    /// <summary>
    /// Whether a monitor's full-screen view is open to anonymous viewers.
    /// </summary>
    public class SetFullscreenAnonymousViewModel
    {
        public string PhysicalAddress { get; set; }

        public string MonitorHandler { get; set; }

        public bool IsAnonymousAllowed { get; set; }
    }
}
