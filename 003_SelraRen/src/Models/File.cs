/*
 * Wraps a file name, which RSS ticker settings use to locate a feed file.
 */
namespace SelraRen.Models
{
    public class File
    {
        public string FileName { get; set; }
    }
}
