/*
 * Sends hub messages for the current caller and keeps the caller's widget applications. Messages
 * and relaunches go through the SignalR hub context, where the group name is the routing key: the
 * caller's user id for messages, and each machine's physical address for relaunches. Applications
 * are rows read and written with Dapper through the statically imported Query helper, always
 * filtered by the caller's user id so a user reaches only their own rows. Owned turns a change
 * that touches no row into not-found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNet.SignalR;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Zenlelin.Common.Domain.Enums;
using Zenlelin.Domain.Core.Exceptions;
using Zenlelin.Domain.Core.ViewModels.WidgetsViewModel;
using Zenlelin.Infrastructure.Interfaces;
using Zenlelin.Services.Interfaces;
using static Zenlelin.Infrastructure.Repositories.MachinesRepository;

namespace Zenlelin.Services
{
    /// <summary>
    /// Messages from a desktop client to its user's web clients, the client's relaunch on the user's machines, and the
    /// user's widget applications over the Gateway's database (Applications: a title and a JSON schema).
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
            // Reaches every connection in the group named by the caller's id. The client method is
            // called dynamically, so its name must match the handler on the web client.
            await _hubContext.Clients.Group(_currentUser.UserId.Value).NotifyUserWithMessage(message, type);
        }

        public void RelaunchAldeLix(List<string> physicalAddresses)
        {
            foreach (var physicalAddress in physicalAddresses)
            {
                // Each address is checked for the caller before anything is sent; if EnsureMachine
                // throws for one address, no relaunch goes out to any.
                MachineAccess.EnsureMachine(_unitOfWork, _currentUser.UserId.Value, physicalAddress);
            }

            // Sends to the groups named by the addresses, without awaiting the send.
            _hubContext.Clients.Groups(physicalAddresses).RelaunchAldeLix();
        }

        /// <summary>
        /// The user's widget applications.
        /// </summary>
        public Task<object> GetAllApplicationsAsync()
        {
            // Runs the query synchronously and wraps the list in a finished task.
            return Task.FromResult<object>(Query(c => c.Query<UpdateSchemaDeploymentViewModel>(
                "SELECT Id, Title, Schema FROM Applications WHERE UserId = @userId ORDER BY Title, Id", new { userId = _currentUser.UserId.Value }).ToList()));
        }

        /// <summary>
        /// A schema that is no JSON object is refused.
        /// </summary>
        public void ValidateSchemaToFrontEnd(SchemaFEValidationViewModel schemaValidation)
        {
            try
            {
                // Null becomes empty, so a missing schema fails as a parse error. JObject.Parse
                // also rejects valid JSON that is an array or a single value.
                JObject.Parse(schemaValidation.Schema ?? string.Empty);
            }
            catch (JsonReaderException e)
            {
                throw new ArgumentException("The schema is not a JSON object: " + e.Message);
            }
        }

        public Task CreateAppAsync(SchemaDeploymentViewModel schemaDeployment)
        {
            // Validates before the insert. The owner is always the caller, whatever the model
            // holds.
            ValidateSchemaToFrontEnd(schemaDeployment);
            return Execute("INSERT INTO Applications (Title, Schema, UserId) VALUES (@Title, @Schema, @userId)",
                new { schemaDeployment.Title, schemaDeployment.Schema, userId = _currentUser.UserId.Value });
        }

        public Task UpdateAppAsync(UpdateSchemaDeploymentViewModel schemaDeployment)
        {
            ValidateSchemaToFrontEnd(schemaDeployment);
            return Owned("UPDATE Applications SET Title = @Title, Schema = @Schema WHERE Id = @Id AND UserId = @userId",
                new { schemaDeployment.Id, schemaDeployment.Title, schemaDeployment.Schema, userId = _currentUser.UserId.Value });
        }

        public Task DeleteAppAsync(int applicationId)
        {
            return Owned("DELETE FROM Applications WHERE Id = @applicationId AND UserId = @userId", new { applicationId, userId = _currentUser.UserId.Value });
        }

        /// <summary>
        /// Changes one of the user's applications; when nothing is changed the user has none of that id.
        /// </summary>
        private static Task Owned(string sql, object parameters)
        {
            // Execute returns the affected-row count: 0 means the id is absent or belongs to
            // another user, and both give the same not-found.
            if (Query(c => c.Execute(sql, parameters)) == 0)
            {
                throw new RecordNotFoundException("Application not found");
            }

            return Task.CompletedTask;
        }
    }
}
