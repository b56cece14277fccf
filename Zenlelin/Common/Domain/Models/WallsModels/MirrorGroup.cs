namespace Zenlelin.Common.Domain.Models.WallsModels
{
    /// <summary>
    /// Monitors that all show the same picture.
    /// </summary>
    public class MirrorGroup : AdjustedMonitorsGroup
    {
    }
}
