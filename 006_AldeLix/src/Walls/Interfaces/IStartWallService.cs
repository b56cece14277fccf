/*
 * Declares a single OnStart hook for wall start-up work.
 */
namespace AldeLix.Walls.Interfaces
{
    public interface IStartWallService
    {
        void OnStart();
    }
}
