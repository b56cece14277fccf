namespace Zenlelin.Domain.Core.RealtimeInteraction.Notifications
{
    /// <summary>
    /// A notification about a machine for the web users who see it.
    /// </summary>
    public class Notification
    {
        public string PhysicalAddress { get; set; }

        public string Message { get; set; }
    }
}
