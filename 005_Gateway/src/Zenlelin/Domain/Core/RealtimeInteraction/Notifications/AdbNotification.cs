namespace Zenlelin.Domain.Core.RealtimeInteraction.Notifications
{
    /// <summary>
    /// A notification about an Android device for web users.
    /// </summary>
    public class AdbNotification
    {
    }
}
