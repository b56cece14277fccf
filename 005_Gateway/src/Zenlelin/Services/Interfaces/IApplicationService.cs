/*
 * Mixes asynchronous members with two synchronous void ones, the relaunch over a list of physical
 * addresses and the schema check, which give the caller no result.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Zenlelin.Common.Domain.Enums;
using Zenlelin.Domain.Core.ViewModels.WidgetsViewModel;

namespace Zenlelin.Services.Interfaces
{
    /// <summary>
    /// Widget applications and messages to users and machines.
    /// </summary>
    public interface IApplicationService
    {
        Task NotifyUserWithMessageAsync(string message, ApplicationNotificationTypes type);

        void RelaunchAldeLix(List<string> physicalAddresses);

        Task<object> GetAllApplicationsAsync();

        void ValidateSchemaToFrontEnd(SchemaFEValidationViewModel schemaValidation);

        Task CreateAppAsync(SchemaDeploymentViewModel schemaDeployment);

        Task UpdateAppAsync(UpdateSchemaDeploymentViewModel schemaDeployment);

        /// <summary>
        /// Applications are removed by numeric id.
        /// </summary>
        Task DeleteAppAsync(int applicationId);
    }
}
