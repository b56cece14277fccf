namespace Zenlelin.Domain.Core.Enumerations
{
    /// <summary>
    /// The mode an Android device runs in: its agent plays content as a player, or the device shows a machine's
    /// screen through Spacedesk.
    /// </summary>
    public enum AndroidMode
    {
        Player,
        Spacedesk
    }
}
