/*
 * Holds a format template whose {0} takes the argument name.
 */
namespace AldeLix.DraroLio.Util
{
    public class ErrorMessages
    {
        public static readonly string ArgumentNotValid = "Argument {0} is not valid.";
    }
}
