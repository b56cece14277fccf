namespace Zenlelin.Domain.Core.ViewModels.PlaylistViewModels
{
    /// <summary>
    /// A playlist's change: its items that keep their Id are changed in place, those without one are added.
    /// </summary>
    public class UpdatePlaylistViewModel : CreatePlaylistViewModel
    {
        public int Id { get; set; }
    }
}
