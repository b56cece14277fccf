namespace Zenlelin.Domain.Core.ViewModels.LauncherViewModels
{
    /// <summary>
    /// A launcher's place in the list.
    /// </summary>
    public class LauncherPositionViewModel
    {
    }
}
