/*
 * Marks a token event as either a start or a stop.
 */
namespace AldeLix.DraroLio.Util
{
    public enum TokenEvent
    {
        Start,
        Stop
    }
}
