namespace Zenlelin.Common.Domain.Enums
{
    /// <summary>
    /// Kind of a notification sent to the web client.
    /// </summary>
    public enum ApplicationNotificationTypes
    {
        Info,
        Error,
        Success
    }
}
