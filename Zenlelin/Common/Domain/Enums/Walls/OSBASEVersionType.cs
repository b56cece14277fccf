namespace Zenlelin.Common.Domain.Enums.Walls
{
    /// <summary>
    /// The installed OSBase wall driver's version.
    /// </summary>
    public enum OSBASEVersionType
    {
        Iso20,
        Iso25
    }
}
