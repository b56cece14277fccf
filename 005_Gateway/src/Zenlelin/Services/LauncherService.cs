using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Dapper;
using Zenlelin.Domain.Core.Entities;
using Zenlelin.Domain.Core.ViewModels.LauncherViewModels;
using Zenlelin.Domain.Core.Exceptions;
using Zenlelin.Infrastructure.Util;
using Zenlelin.Services.Interfaces;
using static Zenlelin.Infrastructure.Repositories.MachinesRepository;
using static Zenlelin.Services.MonitorService;

namespace Zenlelin.Services
{
    /// <summary>
    /// Launchers over the Gateway's database (Launchers); a machine's local launchers are those kept for it, the others are
    /// generic ones of a company, in the order of their Position.
    /// </summary>
    public class LauncherService : ILauncherService
    {
        private readonly ICurrentUserDataService _currentUser;

        public LauncherService(ICurrentUserDataService currentUser)
        {
            _currentUser = currentUser;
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

        public Task<object> UploadLauncherImageAsync(HttpRequestMessage request) => throw NotServed(nameof(UploadLauncherImageAsync));

        public Task<object> SetDefaultLauncherImageAsync(int launcherId) => throw NotServed(nameof(SetDefaultLauncherImageAsync));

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

        public Task<IEnumerable<LauncherFeature>> GetLauncherFeaturesByLauncherIdAsync(int launcherId, int playlistItemId) => throw NotServed(nameof(GetLauncherFeaturesByLauncherIdAsync));

        public Task SetLauncherFeaturesAsync(LauncherFeature launcherFeature) => throw NotServed(nameof(SetLauncherFeaturesAsync));

        private static Task<IEnumerable<Launcher>> ByCompany(int? companyId, string kind)
        {
            return Task.FromResult(Query(c => c.Query<Launcher>(
                "SELECT Id, Title, ExecutableName FROM Launchers WHERE " + kind + " AND (MachinePhysicalAddress IS NULL AND CompanyId IS @companyId OR MachinePhysicalAddress IN " +
                "(SELECT m.PhysicalAddress FROM Machines m JOIN AspNetUsers u ON u.Id = m.UserId WHERE u.CompanyId IS @companyId)) ORDER BY Position, Id",
                new { companyId }).ToList().AsEnumerable()));
        }
    }
}
