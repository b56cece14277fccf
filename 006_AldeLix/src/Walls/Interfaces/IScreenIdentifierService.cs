/*
 * Switches the on-screen identification of screens on or off.
 */
namespace AldeLix.Walls.Interfaces
{
    public interface IScreenIdentifierService
    {
        void TurnOnIdentifyScreens();
        void TurnOffIdentifyScreens();
    }
}
