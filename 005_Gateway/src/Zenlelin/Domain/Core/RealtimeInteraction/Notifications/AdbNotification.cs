namespace Zenlelin.Domain.Core.RealtimeInteraction.Notifications
{
    /// <summary>
    /// A notification about an Android device for web users: the answer to an adb command (the hub message's or the
    /// server action's name) that a user sent, from the machine that ran it (none when the server ran it).
    /// </summary>
    public class AdbNotification
    {
        public string UserId { get; set; }

        public string PhysicalAddress { get; set; }

        public string Command { get; set; }

        public object Result { get; set; }
    }
}
