namespace Zenlelin.Domain.Core.ViewModels.WallsViewModels.PresetViewModels
{
    /// <summary>
    /// A new video-wall preset.
    /// </summary>
    public class CreatePresetViewModel
    {
    }
}
