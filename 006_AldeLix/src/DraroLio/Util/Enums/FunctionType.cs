/*
 * Names three display function kinds, valued from zero in declaration order.
 */
namespace AldeLix.DraroLio.Util.Enums
{
    public enum FunctionType
    {
        iDisplay, mDisplay, wDisplay
    }
}
