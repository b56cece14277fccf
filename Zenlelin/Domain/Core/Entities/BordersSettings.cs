namespace Zenlelin.Domain.Core.Entities
{
    /// <summary>
    /// The frame drawn around a playlist item.
    /// </summary>
    public class BordersSettings
    {
        public string Color { get; set; }

        public int Size { get; set; }
    }
}
