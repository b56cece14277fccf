namespace Zenlelin.Domain.Core.Entities
{
    /// <summary>
    /// A playlist shared with a user.
    /// </summary>
    public class UserPlaylistRelation
    {
    }
}
