namespace Zenlelin.Domain.Core.ViewModels.MonitorViewModels
{
    /// <summary>
    /// A monitor whose snapshot resolution is reset.
    /// </summary>
    public class ResetMonitorImageResolutionViewModel
    {
    }
}
