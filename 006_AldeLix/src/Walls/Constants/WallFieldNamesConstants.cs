/*
 * Holds field name strings for a wall's width, height and name.
 */
namespace AldeLix.Walls.Constants
{
    public class WallFieldNamesConstants
    {
        public static readonly string Width = "Width";
        public static readonly string Height = "Height";
        public static readonly string WallName = "Wall";
    }
}
