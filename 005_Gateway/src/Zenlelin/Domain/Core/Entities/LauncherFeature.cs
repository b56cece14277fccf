namespace Zenlelin.Domain.Core.Entities
{
    /// <summary>
    /// A feature set on a launcher for a playlist item.
    /// </summary>
    public class LauncherFeature
    {
    }
}
