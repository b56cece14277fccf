namespace Zenlelin.Domain.Core.Enumerations
{
    /// <summary>
    /// The state an Android device is switched to: its screen awake or asleep.
    /// </summary>
    public enum DeviceState
    {
        On,
        Off
    }
}
