/*
 * A nested link with its own zoom level, listed inside an ItemLink.
 */
namespace SelraRen.Models
{
    public class InnerItemLink
    {
        public string Link { get; set; }
        public int ZoomLevel { get; set; }
    }
}
