namespace Zenlelin.Domain.Core.ViewModels.MonitorViewModels
{
    /// <summary>
    /// Full-screen view parameters of a monitor.
    /// </summary>
    public class SetFullscreenParametersViewModel
    {
    }
}
