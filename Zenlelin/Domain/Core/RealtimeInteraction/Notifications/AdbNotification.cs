namespace Zenlelin.Domain.Core.RealtimeInteraction.Notifications
{
    /// <summary>
    /// A machine's answer to a web user's ADB command (its hub name), about the machine's Android devices.
    /// </summary>
    public class AdbNotification
    {
        public string UserId { get; set; }

        public string PhysicalAddress { get; set; }

        public string Command { get; set; }

        public object Data { get; set; }

        public string Error { get; set; }
    }
}
