namespace Zenlelin.Domain.Core.Enumerations
{
    /// <summary>
    /// The rotation a machine's screen is set to.
    /// </summary>
    public enum ScreenRotationMode
    {
    }
}
