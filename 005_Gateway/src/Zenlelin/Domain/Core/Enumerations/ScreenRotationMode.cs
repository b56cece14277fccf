namespace Zenlelin.Domain.Core.Enumerations
{
    /// <summary>
    /// The rotation a machine's screen is set to: none, a quarter turn, half a turn, three quarters.
    /// </summary>
    public enum ScreenRotationMode
    {
        Landscape,
        Portrait,
        LandscapeFlipped,
        PortraitFlipped
    }
}
