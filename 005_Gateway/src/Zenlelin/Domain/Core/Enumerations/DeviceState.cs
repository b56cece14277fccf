namespace Zenlelin.Domain.Core.Enumerations
{
    /// <summary>
    /// The state an Android device is switched to.
    /// </summary>
    public enum DeviceState
    {
    }
}
