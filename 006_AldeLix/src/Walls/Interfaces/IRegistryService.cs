/*
 * Loads a preset from the registry and saves a preset.
 */
using Zenlelin.Common.Domain.Models.WallsModels;

namespace AldeLix.Walls.Interfaces
{
    public interface IRegistryService
    {
        Preset GetPresetFromRegistry();

        void SavePreset(Preset preset);

    }
}
