namespace Zenlelin.Domain.Core.ViewModels.MonitorViewModels
{
    /// <summary>
    /// Monitors to clean.
    /// </summary>
    public class CleanViewModel
    {
    }
}
