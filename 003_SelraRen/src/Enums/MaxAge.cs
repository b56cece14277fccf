/*
 * Lists age limits: Unlimited is 0 and so the default value, and the thirteen durations follow as
 * 1 to 13.
 */
namespace SelraRen.Enums
{
    public enum MaxAge
    {
        Unlimited,
        TenMin,
        ThirtyMin,
        OneHour,
        EightHours,
        OneDay,
        TwoDays,
        ThreeDays,
        FiveDays,
        SevenDays,
        FourteenDays,
        ThirtyDays,
        SixtyDays,
        NinetyDays,
    }
}
