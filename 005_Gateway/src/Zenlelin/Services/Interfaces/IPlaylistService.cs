/*
 * Declares playlist queries, all typed as object, and the changes to playlists; sharing and
 * discarding both take a UserPlaylistRelation.
 */
using System.Threading.Tasks;
using Zenlelin.Domain.Core.Entities;
using Zenlelin.Domain.Core.ViewModels.PlaylistViewModels;

namespace Zenlelin.Services.Interfaces
{
    /// <summary>
    /// Playlists and their sharing.
    /// </summary>
    public interface IPlaylistService
    {
        /// <summary>
        /// Takes an explicit user id, unlike GetUserPlaylistsAsync.
        /// </summary>
        Task<object> GetPlaylistsByUserAsync(string userId);

        Task<object> GetPlaylistByIdAsync(int id);

        Task<object> AddPlaylistAsync(CreatePlaylistViewModel model);

        Task<object> UpdatePlaylistAsync(UpdatePlaylistViewModel model);

        /// <summary>
        /// Playlists are deleted by numeric id alone.
        /// </summary>
        Task DeletePlaylistAsync(int id);

        Task<object> GetUserPlaylistsByCompanyAsync();

        Task<object> GetOwnedPlaylistsByUserIdAsync(string userId);

        Task<object> GetUserPlaylistsAsync();

        Task SharePlaylistWithUserAsync(UserPlaylistRelation relation);

        Task DiscardPlaylistFromUserAsync(UserPlaylistRelation relation);
    }
}
