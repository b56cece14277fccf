/*
 * Declares video-wall preset operations keyed by machine physical address or by preset id,
 * returning PresetViewModel objects.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Zenlelin.Domain.Core.ViewModels.WallsViewModels.PresetViewModels;

namespace Zenlelin.Services.Interfaces.Walls
{
    /// <summary>
    /// Video-wall presets.
    /// </summary>
    public interface IPresetService
    {
        Task StartPresetPackageCreationAsync(string physicalAddress);

        Task RefreshPresetAsync(string physicalAddress);

        /// <summary>
        /// Addresses a user id instead of a machine.
        /// </summary>
        Task NotifyUserWithPresetAsync(string userId, PresetViewModel preset);

        Task ApplyPresetAsync(string physicalAddress, PresetViewModel preset);

        Task<PresetViewModel> CreatePresetAsync(CreatePresetViewModel createPresetViewModel);

        /// <summary>
        /// The batch form, which takes and returns sequences.
        /// </summary>
        Task<IEnumerable<PresetViewModel>> CreatePresetsAsync(IEnumerable<CreatePresetViewModel> createPresetViewModels);

        Task<PresetViewModel> GetPresetById(int id);

        Task<IEnumerable<PresetViewModel>> GetPresetsByMachine(string physicalAddress);

        Task DeletePresetByIdAsync(int id);

        /// <summary>
        /// Changes only the title, by id.
        /// </summary>
        Task UpdatePresetTitleAsync(int id, string title);
    }
}
