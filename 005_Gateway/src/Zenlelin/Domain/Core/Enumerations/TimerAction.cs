namespace Zenlelin.Domain.Core.Enumerations
{
    /// <summary>
    /// What is done with a playlist's timer: started (again) for its interval, at the end of which the monitor stops
    /// the playlist, or stopped before it ends.
    /// </summary>
    public enum TimerAction
    {
        Start,
        Stop
    }
}
