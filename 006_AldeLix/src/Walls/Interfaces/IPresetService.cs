/*
 * Reads and applies presets, sets adjusted monitors as extended asynchronously, and refreshes
 * monitors' activity status.
 */
using System.Threading.Tasks;
using Zenlelin.Common.Domain.Models.WallsModels;

namespace AldeLix.Walls.Interfaces
{
    public interface IPresetService
    {
        Preset GetCurrentPreset();
        void ApplyPreset(Preset preset);
        Task SetAdjustedMonitorsAsExtended();
        void UpdateActivityStatusOfMonitors();
    }

}
