namespace Zenlelin.Domain.Core.ViewModels.MonitorViewModels
{
    /// <summary>
    /// A monitor's start options.
    /// </summary>
    public class UpdateMonitorStartOptionsViewModel
    {
    }
}
