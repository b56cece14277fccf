namespace Zenlelin.Domain.Core.Entities
{
    /// <summary>
    /// The library file a playlist link or ticker shows, as a desktop client downloads it (api/File/GetFile/{Id}).
    /// </summary>
    public class PlaylistFile
    {
        public string Id { get; set; }

        public string FileName { get; set; }
    }
}
