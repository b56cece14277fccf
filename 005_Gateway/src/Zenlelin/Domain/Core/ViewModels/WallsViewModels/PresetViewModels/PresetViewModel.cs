namespace Zenlelin.Domain.Core.ViewModels.WallsViewModels.PresetViewModels
{
    /// <summary>
    /// A video-wall preset as stored, or as a machine's client reports its current layout (no id, title or machine).
    /// </summary>
    public class PresetViewModel : CreatePresetViewModel
    {
        public int Id { get; set; }
    }
}
