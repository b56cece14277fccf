namespace Zenlelin.Domain.Core.ViewModels.PlaylistViewModels
{
    /// <summary>
    /// A playlist's change.
    /// </summary>
    public class UpdatePlaylistViewModel
    {
    }
}
