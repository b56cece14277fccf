/*
 * Names the two clock formats; TwelveHour has value 0, so it is the default value.
 */
namespace SelraRen.Enums
{
    public enum ClockFormat
    {
        TwelveHour,
        TwentyFourHour,
    }
}
