namespace Zenlelin.Domain.Core.Enumerations
{
    /// <summary>
    /// The mode an Android device runs in.
    /// </summary>
    public enum AndroidMode
    {
    }
}
