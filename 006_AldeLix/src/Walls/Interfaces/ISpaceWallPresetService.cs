/*
 * Marks a preset service for spacedesk walls; it adds nothing to IPresetService.
 */
namespace AldeLix.Walls.Interfaces
{
    public interface ISpaceWallPresetService : IPresetService
    {
    }
}
