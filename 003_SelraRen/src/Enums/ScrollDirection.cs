/*
 * Names two scroll directions; RightToLeft has value 0, so it is the default value.
 */
namespace SelraRen.Enums
{
    public enum ScrollDirection
    {
        RightToLeft,
        LeftToRight,
    }
}
