using Zenlelin.Common.Domain.Models.WallsModels;

namespace Zenlelin.Domain.Core.ViewModels.WallsViewModels.PresetViewModels
{
    /// <summary>
    /// A new video-wall preset: a machine's monitor layout (the client's Preset) under a title.
    /// </summary>
    public class CreatePresetViewModel : Preset
    {
        public string Title { get; set; }

        public string PhysicalAddress { get; set; }
    }
}
