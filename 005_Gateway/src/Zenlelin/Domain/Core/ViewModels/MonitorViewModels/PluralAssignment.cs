namespace Zenlelin.Domain.Core.ViewModels.MonitorViewModels
{
    /// <summary>
    /// Playlists assigned to monitors.
    /// </summary>
    public class PluralAssignment
    {
    }
}
