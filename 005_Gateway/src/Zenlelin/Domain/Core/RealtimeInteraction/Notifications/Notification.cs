namespace Zenlelin.Domain.Core.RealtimeInteraction.Notifications
{
    /// <summary>
    /// A notification for web users.
    /// </summary>
    public class Notification
    {
    }
}
