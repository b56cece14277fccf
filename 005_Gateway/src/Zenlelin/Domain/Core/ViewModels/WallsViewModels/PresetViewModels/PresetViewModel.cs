namespace Zenlelin.Domain.Core.ViewModels.WallsViewModels.PresetViewModels
{
    /// <summary>
    /// A video-wall preset.
    /// </summary>
    public class PresetViewModel
    {
    }
}
