using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR;
using Zenlelin.Common.Domain.Enums;
using Zenlelin.Domain.Core.ViewModels.WidgetsViewModel;
using Zenlelin.Infrastructure.Interfaces;
using Zenlelin.Services.Interfaces;
using static Zenlelin.Services.MonitorService;

namespace Zenlelin.Services
{
    /// <summary>
    /// Messages from a desktop client to its user's web clients, and the client's relaunch on the user's machines.
    /// </summary>
    public class ApplicationService : IApplicationService
    {
        private readonly IUnitOfWork _unitOfWork;
        private readonly ICurrentUserDataService _currentUser;
        private readonly IHubContext _hubContext;

        public ApplicationService(IUnitOfWork unitOfWork, ICurrentUserDataService currentUser, IHubContext hubContext)
        {
            _unitOfWork = unitOfWork;
            _currentUser = currentUser;
            _hubContext = hubContext;
        }

        public async Task NotifyUserWithMessageAsync(string message, ApplicationNotificationTypes type)
        {
            await _hubContext.Clients.Group(_currentUser.UserId.Value).NotifyUserWithMessage(message, type);
        }

        public void RelaunchAldeLix(List<string> physicalAddresses)
        {
            foreach (var physicalAddress in physicalAddresses)
            {
                MachineAccess.EnsureMachine(_unitOfWork, _currentUser.UserId.Value, physicalAddress);
            }

            _hubContext.Clients.Groups(physicalAddresses).RelaunchAldeLix();
        }

        public Task<object> GetAllApplicationsAsync() => throw NotServed(nameof(GetAllApplicationsAsync));

        public void ValidateSchemaToFrontEnd(SchemaFEValidationViewModel schemaValidation) => throw NotServed(nameof(ValidateSchemaToFrontEnd));

        public Task CreateAppAsync(SchemaDeploymentViewModel schemaDeployment) => throw NotServed(nameof(CreateAppAsync));

        public Task UpdateAppAsync(UpdateSchemaDeploymentViewModel schemaDeployment) => throw NotServed(nameof(UpdateAppAsync));

        public Task DeleteAppAsync(int applicationId) => throw NotServed(nameof(DeleteAppAsync));
    }
}
