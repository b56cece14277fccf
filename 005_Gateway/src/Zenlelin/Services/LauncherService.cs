using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Dapper;
using Zenlelin.Domain.Core.Entities;
using Zenlelin.Domain.Core.ViewModels.LauncherViewModels;
using Zenlelin.Infrastructure.Util;
using Zenlelin.Services.Interfaces;
using static Zenlelin.Services.MonitorService;

namespace Zenlelin.Services
{
    /// <summary>
    /// Launchers over the Gateway's database (Launchers); a machine's local launchers are those kept for it.
    /// </summary>
    public class LauncherService : ILauncherService
    {
        public Task<IEnumerable<Launcher>> GetLocalByMachineAsync(string physicalAddress)
        {
            using (var connection = DbConnectionFactory.Open())
            {
                return Task.FromResult(connection.Query<Launcher>(
                    "SELECT Id, Title, ExecutableName FROM Launchers WHERE MachinePhysicalAddress = @physicalAddress ORDER BY Title",
                    new { physicalAddress }).ToList().AsEnumerable());
            }
        }

        public Task DeleteLauncher(int id) => throw NotServed(nameof(DeleteLauncher));

        public Task<Launcher> SetLauncherAsync(Launcher launcher) => throw NotServed(nameof(SetLauncherAsync));

        public Task<object> UploadLauncherImageAsync(HttpRequestMessage request) => throw NotServed(nameof(UploadLauncherImageAsync));

        public Task<object> SetDefaultLauncherImageAsync(int launcherId) => throw NotServed(nameof(SetDefaultLauncherImageAsync));

        public Task UpdateLaunchersPositions(List<LauncherPositionViewModel> launchersPositions) => throw NotServed(nameof(UpdateLaunchersPositions));

        public Task<IEnumerable<Launcher>> GetAllLaunchersByCompanyAsync(int? companyId) => throw NotServed(nameof(GetAllLaunchersByCompanyAsync));

        public Task<IEnumerable<Launcher>> GetAllGenericLaunchersByCompanyAsync(int? companyId) => throw NotServed(nameof(GetAllGenericLaunchersByCompanyAsync));

        public Task<IEnumerable<Launcher>> GetAllLocalLaunchersByCompanyAsync(int? companyId) => throw NotServed(nameof(GetAllLocalLaunchersByCompanyAsync));

        public Task<IEnumerable<LauncherFeature>> GetLauncherFeaturesByLauncherIdAsync(int launcherId, int playlistItemId) => throw NotServed(nameof(GetLauncherFeaturesByLauncherIdAsync));

        public Task SetLauncherFeaturesAsync(LauncherFeature launcherFeature) => throw NotServed(nameof(SetLauncherFeaturesAsync));
    }
}
