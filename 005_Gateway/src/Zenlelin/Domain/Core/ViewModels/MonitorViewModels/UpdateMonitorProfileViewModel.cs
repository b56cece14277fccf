namespace Zenlelin.Domain.Core.ViewModels.MonitorViewModels
{
    /// <summary>
    /// A monitor's profile.
    /// </summary>
    public class UpdateMonitorProfileViewModel
    {
    }
}
