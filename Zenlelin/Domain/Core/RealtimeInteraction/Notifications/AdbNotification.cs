namespace Zenlelin.Domain.Core.RealtimeInteraction.Notifications
{
    /// <summary>
    /// The answer to a web user's ADB command (its hub name or the server action's), about Android devices: from the
    /// machine that ran it, or from the Gateway (no physical address) for the commands its own adb runs.
    /// </summary>
    public class AdbNotification
    {
        public string UserId { get; set; }

        public string PhysicalAddress { get; set; }

        public string Command { get; set; }

        public object Result { get; set; }

        public string Error { get; set; }
    }
}
