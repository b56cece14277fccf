namespace Zenlelin.Domain.Core.Enumerations
{
    /// <summary>
    /// What is done with a playlist's timer.
    /// </summary>
    public enum TimerAction
    {
    }
}
