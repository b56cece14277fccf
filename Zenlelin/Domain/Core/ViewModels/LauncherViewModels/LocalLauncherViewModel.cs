namespace Zenlelin.Domain.Core.ViewModels.LauncherViewModels
{
    /// <summary>
    /// A launcher found on a machine or kept for it, as the web client lists it.
    /// </summary>
    public class LocalLauncherViewModel
    {
        public string LauncherTitle { get; set; }
    }
}
