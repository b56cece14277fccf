namespace Zenlelin.Domain.Core.Entities
{
    /// <summary>
    /// An application that playlists start on a machine.
    /// </summary>
    public class Launcher
    {
        public int Id { get; set; }

        public string Title { get; set; }
    }
}
