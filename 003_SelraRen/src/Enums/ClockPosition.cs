/*
 * Names two sides for a clock; Left has value 0, so it is the default value.
 */
namespace SelraRen.Enums
{
    public enum ClockPosition
    {
        Left,
        Right
    }
}
