namespace Zenlelin.Domain.Core.Entities
{
    /// <summary>
    /// A playlist shared with a user.
    /// </summary>
    public class UserPlaylistRelation
    {
        public int PlaylistId { get; set; }

        public string UserId { get; set; }
    }
}
