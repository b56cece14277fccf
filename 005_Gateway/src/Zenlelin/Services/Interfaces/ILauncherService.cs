/*
 * Declares launcher queries and updates that return Launcher and LauncherFeature entities
 * directly, except the image uploads, whose results are typed as object.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Zenlelin.Domain.Core.Entities;
using Zenlelin.Domain.Core.ViewModels.LauncherViewModels;

namespace Zenlelin.Services.Interfaces
{
    /// <summary>
    /// Launchers and their features.
    /// </summary>
    public interface ILauncherService
    {
        Task<IEnumerable<Launcher>> GetLocalByMachineAsync(string physicalAddress);

        Task DeleteLauncher(int id);

        Task<Launcher> SetLauncherAsync(Launcher launcher);

        /// <summary>
        /// Receives the whole HttpRequestMessage instead of a parsed model.
        /// </summary>
        Task<object> UploadLauncherImageAsync(HttpRequestMessage request);

        Task<object> SetDefaultLauncherImageAsync(int launcherId);

        Task UpdateLaunchersPositions(List<LauncherPositionViewModel> launchersPositions);

        /// <summary>
        /// The company id is nullable in all three by-company queries.
        /// </summary>
        Task<IEnumerable<Launcher>> GetAllLaunchersByCompanyAsync(int? companyId);

        Task<IEnumerable<Launcher>> GetAllGenericLaunchersByCompanyAsync(int? companyId);

        Task<IEnumerable<Launcher>> GetAllLocalLaunchersByCompanyAsync(int? companyId);

        /// <summary>
        /// Needs both the launcher id and a playlist item id.
        /// </summary>
        Task<IEnumerable<LauncherFeature>> GetLauncherFeaturesByLauncherIdAsync(int launcherId, int playlistItemId);

        Task SetLauncherFeaturesAsync(LauncherFeature launcherFeature);
    }
}
