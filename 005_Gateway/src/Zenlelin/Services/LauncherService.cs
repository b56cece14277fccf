using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Dapper;
using Zenlelin.Domain.Core.Entities;
using Zenlelin.Domain.Core.ViewModels.LauncherViewModels;
using Zenlelin.Domain.Core.Exceptions;
using Zenlelin.Infrastructure.Interfaces;
using Zenlelin.Infrastructure.Util;
using Zenlelin.Services.Helpers;
using Zenlelin.Services.Interfaces;
using static Zenlelin.Infrastructure.Repositories.MachinesRepository;

namespace Zenlelin.Services
{
    /// <summary>
    /// Launchers over the Gateway's database (Launchers); a machine's local launchers are those kept for it, the others are
    /// generic ones of a company, in the order of their Position. A launcher's image is a file of the media library; its
    /// features for a playlist item are kept in LauncherFeatures.
    /// </summary>
    public class LauncherService : ILauncherService
    {
        private readonly ICurrentUserDataService _currentUser;
        private readonly IUnitOfWork _unitOfWork;

        public LauncherService(ICurrentUserDataService currentUser, IUnitOfWork unitOfWork)
        {
            _currentUser = currentUser;
            _unitOfWork = unitOfWork;
        }

        public Task<IEnumerable<Launcher>> GetLocalByMachineAsync(string physicalAddress)
        {
            using (var connection = DbConnectionFactory.Open())
            {
                return Task.FromResult(connection.Query<Launcher>(
                    "SELECT Id, Title, ExecutableName FROM Launchers WHERE MachinePhysicalAddress = @physicalAddress ORDER BY Title",
                    new { physicalAddress }).ToList().AsEnumerable());
            }
        }

        public Task DeleteLauncher(int id)
        {
            return Execute("DELETE FROM Launchers WHERE Id = @id", new { id });
        }

        /// <summary>
        /// A launcher without an Id is added for the administrator's company; one with an Id is renamed.
        /// </summary>
        public Task<Launcher> SetLauncherAsync(Launcher launcher)
        {
            if (launcher.Id == 0)
            {
                launcher.Id = Query(c => c.ExecuteScalar<int>(
                    "INSERT INTO Launchers (Title, ExecutableName, CompanyId, Position) VALUES (@Title, @ExecutableName, @companyId, " +
                    "(SELECT COUNT(*) FROM Launchers WHERE CompanyId IS @companyId)); SELECT last_insert_rowid()",
                    new { launcher.Title, launcher.ExecutableName, companyId = _currentUser.CompanyId.Value }));
            }
            else if (Query(c => c.Execute("UPDATE Launchers SET Title = @Title, ExecutableName = @ExecutableName WHERE Id = @Id", launcher)) == 0)
            {
                throw new RecordNotFoundException("Launcher not found");
            }

            return Task.FromResult(launcher);
        }

        /// <summary>
        /// The image uploaded for the launcher named by the form's launcherId is added to the media library (the
        /// site's Files folder and the Files table) and shown for the launcher.
        /// </summary>
        public async Task<object> UploadLauncherImageAsync(HttpRequestMessage request)
        {
            var root = SiteFilesHelper.Folder;
            Directory.CreateDirectory(root);
            var provider = await request.Content.ReadAsMultipartAsync(new MultipartFormDataStreamProvider(root));
            var upload = provider.FileData.FirstOrDefault() ?? throw new ArgumentException("The file was lost");
            var launcherId = int.Parse(provider.FormData["launcherId"] ?? throw new ArgumentNullException("launcherId"));
            var image = new Domain.Core.Entities.File { Id = Guid.NewGuid().ToString(), UserId = _currentUser.UserId.Value, Title = upload.Headers.ContentDisposition.FileName.Trim('"') };
            image.FileName = Path.GetFileNameWithoutExtension(image.Title) + "___" + image.Id + Path.GetExtension(image.Title);
            image.Size = Math.Round(new FileInfo(upload.LocalFileName).Length / 1024.0, 2);
            GetLauncher(launcherId);
            System.IO.File.Move(upload.LocalFileName, Path.Combine(root, image.FileName));
            await _unitOfWork.FilesRepository.AddAsync(image);
            return SetImage(launcherId, image.Id);
        }

        /// <summary>
        /// The launcher is shown with the default image again.
        /// </summary>
        public Task<object> SetDefaultLauncherImageAsync(int launcherId)
        {
            return Task.FromResult<object>(SetImage(launcherId, null));
        }

        public async Task UpdateLaunchersPositions(List<LauncherPositionViewModel> launchersPositions)
        {
            foreach (var position in launchersPositions)
            {
                await Execute("UPDATE Launchers SET Position = @Position WHERE Id = @Id", position);
            }
        }

        /// <summary>
        /// The company's launchers: the generic ones kept for it and the local ones of its users' machines.
        /// </summary>
        public Task<IEnumerable<Launcher>> GetAllLaunchersByCompanyAsync(int? companyId) => ByCompany(companyId, "1 = 1");

        public Task<IEnumerable<Launcher>> GetAllGenericLaunchersByCompanyAsync(int? companyId) => ByCompany(companyId, "MachinePhysicalAddress IS NULL");

        public Task<IEnumerable<Launcher>> GetAllLocalLaunchersByCompanyAsync(int? companyId) => ByCompany(companyId, "MachinePhysicalAddress IS NOT NULL");

        /// <summary>
        /// The features set on the launcher for an item of a playlist the user may act on.
        /// </summary>
        public Task<IEnumerable<LauncherFeature>> GetLauncherFeaturesByLauncherIdAsync(int launcherId, int playlistItemId)
        {
            EnsureItem(playlistItemId);
            return Task.FromResult(Query(c => c.Query<LauncherFeature>(
                "SELECT LauncherId, PlaylistItemId, Name, Value FROM LauncherFeatures WHERE LauncherId = @launcherId AND PlaylistItemId = @playlistItemId ORDER BY Name",
                new { launcherId, playlistItemId }).ToList().AsEnumerable()));
        }

        /// <summary>
        /// The feature's value, in place of the one set before under its name.
        /// </summary>
        public Task SetLauncherFeaturesAsync(LauncherFeature launcherFeature)
        {
            GetLauncher(launcherFeature.LauncherId);
            EnsureItem(launcherFeature.PlaylistItemId);
            return Execute("INSERT OR REPLACE INTO LauncherFeatures (LauncherId, PlaylistItemId, Name, Value) VALUES (@LauncherId, @PlaylistItemId, @Name, @Value)", launcherFeature);
        }

        private static Launcher GetLauncher(int id)
        {
            return Query(c => c.QueryFirstOrDefault<Launcher>("SELECT Id, Title, ExecutableName, ImageFileId FROM Launchers WHERE Id = @id", new { id }))
                   ?? throw new RecordNotFoundException("Launcher not found");
        }

        private static Launcher SetImage(int launcherId, string imageFileId)
        {
            Execute("UPDATE Launchers SET ImageFileId = @imageFileId WHERE Id = @launcherId", new { launcherId, imageFileId });
            return GetLauncher(launcherId);
        }

        private void EnsureItem(int playlistItemId)
        {
            var playlistId = Query(c => c.ExecuteScalar<int?>("SELECT PlaylistId FROM PlaylistItems WHERE Id = @playlistItemId", new { playlistItemId }))
                             ?? throw new RecordNotFoundException("Playlist item not found");
            PlaylistService.GetAccessible(_currentUser.UserId.Value, playlistId, false);
        }

        private static Task<IEnumerable<Launcher>> ByCompany(int? companyId, string kind)
        {
            return Task.FromResult(Query(c => c.Query<Launcher>(
                "SELECT Id, Title, ExecutableName, ImageFileId FROM Launchers WHERE " + kind + " AND (MachinePhysicalAddress IS NULL AND CompanyId IS @companyId OR MachinePhysicalAddress IN " +
                "(SELECT m.PhysicalAddress FROM Machines m JOIN AspNetUsers u ON u.Id = m.UserId WHERE u.CompanyId IS @companyId)) ORDER BY Position, Id",
                new { companyId }).ToList().AsEnumerable()));
        }
    }
}
