namespace Zenlelin.Domain.Core.Enumerations
{
    /// <summary>
    /// What a screen of a machine is showing.
    /// </summary>
    public enum ScreenContentMode
    {
        NoContent,
        Application,
        Playlist,
        Scheduler,
        Calendar,
        WorkingHours,
        App
    }
}
