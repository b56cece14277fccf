namespace Zenlelin.Domain.Core.Enumerations
{
    /// <summary>
    /// Where a screen of a machine is with its content.
    /// </summary>
    public enum ScreenContentStatus
    {
        Synchronization,
        Playing,
        NoSchedulesAvailable
    }
}
