/*
 * A preset service for USB walls that can also apply registry changes.
 */
namespace AldeLix.Walls.Interfaces
{
    public interface IUSBWallPresetService : IPresetService
    {
        void ApplyRegistryChanges();
    }
}
