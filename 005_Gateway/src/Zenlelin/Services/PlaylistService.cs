using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNet.SignalR;
using Newtonsoft.Json;
using Zenlelin.Domain.Core.Entities;
using Zenlelin.Domain.Core.Exceptions;
using Zenlelin.Domain.Core.ViewModels.PlaylistViewModels;
using Zenlelin.Services.Interfaces;
using static Zenlelin.Infrastructure.Repositories.MachinesRepository;

namespace Zenlelin.Services
{
    /// <summary>
    /// Playlists over the Gateway's database (Playlists, PlaylistItems holding each item's links, ticker and borders
    /// as JSON, UserPlaylistRelations): a playlist is its owner's and the users it is shared with. A changed playlist
    /// goes to the machines whose monitors have it assigned (PlaylistChanged).
    /// </summary>
    public class PlaylistService : IPlaylistService
    {
        internal const string PlaylistNotFound = "Playlist not found";

        private readonly ICurrentUserDataService _currentUser;
        private readonly IHubContext _hubContext;

        public PlaylistService(ICurrentUserDataService currentUser, IHubContext hubContext)
        {
            _currentUser = currentUser;
            _hubContext = hubContext;
        }

        /// <summary>
        /// The user's own playlists and those shared with the user.
        /// </summary>
        public Task<object> GetPlaylistsByUserAsync(string userId)
        {
            return Task.FromResult<object>(Query(c => LoadMany(c,
                "SELECT Id FROM Playlists WHERE UserId = @userId UNION SELECT PlaylistId FROM UserPlaylistRelations WHERE UserId = @userId", new { userId })));
        }

        public Task<object> GetPlaylistByIdAsync(int id)
        {
            return Task.FromResult<object>(GetAccessible(_currentUser.UserId.Value, id, false));
        }

        public Task<object> AddPlaylistAsync(CreatePlaylistViewModel model)
        {
            var id = Query(c => c.ExecuteScalar<int>(
                "INSERT INTO Playlists (PlaylistTitle, IsRepeated, PdfPlaylistId, UserId) VALUES (@PlaylistTitle, @IsRepeated, @PdfPlaylistId, @userId); SELECT last_insert_rowid()",
                new { model.PlaylistTitle, model.IsRepeated, model.PdfPlaylistId, userId = _currentUser.UserId.Value }));
            Query(c => SaveItems(c, id, model.PlaylistItems));
            return Task.FromResult<object>(Query(c => Load(c, id)));
        }

        /// <summary>
        /// Items keep their Id (the machines tell a changed playlist's items by it); items left out are removed.
        /// </summary>
        public async Task<object> UpdatePlaylistAsync(UpdatePlaylistViewModel model)
        {
            GetAccessible(_currentUser.UserId.Value, model.Id, false);
            Query(c => c.Execute("UPDATE Playlists SET PlaylistTitle = @PlaylistTitle, IsRepeated = @IsRepeated, PdfPlaylistId = @PdfPlaylistId WHERE Id = @Id", model));
            Query(c => SaveItems(c, model.Id, model.PlaylistItems));
            var playlist = Query(c => Load(c, model.Id));
            // A machine runs a command for one of its own screens: it is named one that has the playlist.
            foreach (var monitor in Query(c => c.Query("SELECT MachinePhysicalAddress, MIN(MonitorHandler) AS MonitorHandler FROM Monitors WHERE IdAssignedPlaylist = @Id GROUP BY MachinePhysicalAddress", model)).ToList())
            {
                await _hubContext.Clients.Group((string)monitor.MachinePhysicalAddress).PlaylistChanged(new
                {
                    ScreenId = (string)monitor.MonitorHandler, Playlist = playlist, NotifyIconTitle = "Playlist changed", NotifyIconText = $"\"{playlist.PlaylistTitle}\""
                });
            }

            return playlist;
        }

        /// <summary>
        /// Only the owner deletes a playlist; its monitors are left with none assigned, its schedules go with it.
        /// </summary>
        public Task DeletePlaylistAsync(int id)
        {
            GetAccessible(_currentUser.UserId.Value, id, true);
            return Execute(
                "UPDATE Monitors SET IdAssignedPlaylist = NULL WHERE IdAssignedPlaylist = @id; DELETE FROM Schedules WHERE PlaylistId = @id; " +
                "DELETE FROM UserPlaylistRelations WHERE PlaylistId = @id; DELETE FROM PlaylistItems WHERE PlaylistId = @id; DELETE FROM Playlists WHERE Id = @id",
                new { id });
        }

        /// <summary>
        /// Every user of the administrator's company with the playlists the user owns.
        /// </summary>
        public Task<object> GetUserPlaylistsByCompanyAsync()
        {
            return Task.FromResult<object>(Query(c => c.Query<(string Id, string Email)>(
                    "SELECT Id, Email FROM AspNetUsers WHERE CompanyId IS @companyId AND IsActive = 1 ORDER BY Email", new { companyId = _currentUser.CompanyId.Value }).ToList())
                .Select(u => new { UserId = u.Id, u.Email, Playlists = Owned(u.Id) }).ToList());
        }

        public Task<object> GetOwnedPlaylistsByUserIdAsync(string userId)
        {
            return Task.FromResult<object>(Owned(userId));
        }

        public Task<object> GetUserPlaylistsAsync()
        {
            return GetPlaylistsByUserAsync(_currentUser.UserId.Value);
        }

        public Task SharePlaylistWithUserAsync(UserPlaylistRelation relation)
        {
            GetAccessible(_currentUser.UserId.Value, relation.PlaylistId, false);
            return Execute("INSERT OR IGNORE INTO UserPlaylistRelations (PlaylistId, UserId) VALUES (@PlaylistId, @UserId)", relation);
        }

        public Task DiscardPlaylistFromUserAsync(UserPlaylistRelation relation)
        {
            return Execute("DELETE FROM UserPlaylistRelations WHERE PlaylistId = @PlaylistId AND UserId = @UserId", relation);
        }

        /// <summary>
        /// The playlist with its items, or null when there is none.
        /// </summary>
        internal static Playlist Load(IDbConnection connection, int id)
        {
            return LoadMany(connection, "SELECT @id", new { id }).FirstOrDefault();
        }

        private static List<Playlist> LoadMany(IDbConnection connection, string idsSql, object parameters)
        {
            var playlists = connection.Query<Playlist>($"SELECT Id, PlaylistTitle, IsRepeated, PdfPlaylistId FROM Playlists WHERE Id IN ({idsSql}) ORDER BY Id", parameters).ToList();
            foreach (var playlist in playlists)
            {
                playlist.PlaylistItems = connection.Query<(long Id, string Content)>(
                        "SELECT Id, Content FROM PlaylistItems WHERE PlaylistId = @Id ORDER BY Position", playlist)
                    .Select(r =>
                    {
                        var item = JsonConvert.DeserializeObject<PlaylistItem>(r.Content);
                        item.Id = (int)r.Id;
                        return item;
                    }).ToList();
            }

            return playlists;
        }

        private static int SaveItems(IDbConnection connection, int playlistId, List<PlaylistItem> items)
        {
            var kept = items.Where(i => i.Id != 0).Select(i => i.Id).ToList();
            connection.Execute("DELETE FROM PlaylistItems WHERE PlaylistId = @playlistId AND Id NOT IN @kept", new { playlistId, kept });
            for (var position = 0; position < items.Count; position++)
            {
                var item = items[position];
                var parameters = new { item.Id, playlistId, position, content = JsonConvert.SerializeObject(item) };
                if (item.Id == 0 || connection.Execute("UPDATE PlaylistItems SET Position = @position, Content = @content WHERE Id = @Id AND PlaylistId = @playlistId", parameters) == 0)
                {
                    connection.Execute("INSERT INTO PlaylistItems (PlaylistId, Position, Content) VALUES (@playlistId, @position, @content)", parameters);
                }
            }

            return items.Count;
        }

        private List<Playlist> Owned(string userId)
        {
            return Query(c => LoadMany(c, "SELECT Id FROM Playlists WHERE UserId = @userId", new { userId }));
        }

        /// <summary>
        /// The playlist if the user owns it or, unless only the owner may act, it is shared with the user.
        /// </summary>
        internal static Playlist GetAccessible(string userId, int id, bool ownerOnly)
        {
            var access = Query(c => c.Query<(string UserId, long Shared)>(
                "SELECT UserId, EXISTS (SELECT 1 FROM UserPlaylistRelations WHERE PlaylistId = @id AND UserId = @userId) FROM Playlists WHERE Id = @id", new { id, userId }).FirstOrDefault());
            if (access.UserId == null)
            {
                throw new RecordNotFoundException(PlaylistNotFound);
            }

            if (access.UserId != userId && (ownerOnly || access.Shared == 0))
            {
                throw new AccessRestrictedException(Domain.Core.Constants.Web.ExceptionMessagesWebConstants.YouHaveNotPermissionToPerformAction);
            }

            return Query(c => Load(c, id));
        }
    }
}
