/*
 * Four commands a player can be given: next, previous, refresh and stop.
 */
namespace Zenlelin.Domain.Core.Enumerations
{
    public enum PlayerAction
    {
        Next,
        Previous,
        Refresh,
        Stop
    }
}
