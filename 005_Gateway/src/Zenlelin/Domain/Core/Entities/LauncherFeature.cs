namespace Zenlelin.Domain.Core.Entities
{
    /// <summary>
    /// A feature set on a launcher for a playlist item: its name and value.
    /// </summary>
    public class LauncherFeature
    {
        public int LauncherId { get; set; }

        public int PlaylistItemId { get; set; }

        public string Name { get; set; }

        public string Value { get; set; }
    }
}
