namespace Zenlelin.Domain.Core.ViewModels.AdbViewModels
{
    /// <summary>
    /// One Android device whose Spacedesk configuration is updated.
    /// </summary>
    public class UpdateConfigurationDeviceViewModel
    {
    }
}
