/*
 * Describes border appearance as a colour string and a size.
 */
namespace SelraRen.Models
{
    public class BordersSettings
    {
        public string Color { get; set; }
        public int Size { get; set; }
    }
}
