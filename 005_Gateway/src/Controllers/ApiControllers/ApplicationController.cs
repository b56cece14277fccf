/*
 * Exposes application management under api/Application: user notifications, relaunch requests for
 * a list of physical addresses, listing applications, schema validation, and creating, updating
 * and deleting applications. The class-level CustomAuthorize applies to every action. Each action
 * passes its input straight to the injected IApplicationService and answers Ok. Only the listing
 * returns data, so the other actions report problems solely through exceptions from the service.
 */
using System.Threading.Tasks;
using System.Web.Http;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Gateway.Filters;
using Zenlelin.Common.Domain.Enums;
using Zenlelin.Domain.Core.ViewModels.WidgetsViewModel;
using Zenlelin.Services.Interfaces;

namespace Gateway.Controllers.ApiControllers
{
    [CustomAuthorize]
    [RoutePrefix("api/Application")]
    public class ApplicationController : ApiController
    {
        private readonly IApplicationService _applicationService;

        public ApplicationController(IApplicationService applicationService)
        {
            _applicationService = applicationService;
        }
        
        [HttpOptions]
        public string OptionsPlaylist()
        {
            return null;
        }

        [HttpPost]
        [Route("notify-user-with-message")]
        public async Task<IHttpActionResult> NotifyUserWithMessageAsync(
        [Required]string message, ApplicationNotificationTypes type)
        {
            await _applicationService.NotifyUserWithMessageAsync(message,type);
            return Ok();
        }

        [HttpPost]
        [Route("relaunch-aldelix")]
        public IHttpActionResult RelaunchAldeLix(List<string> physicalAddresses)
        {
            // The service call is synchronous; Ok is returned once it returns, with nothing passed
            // back to the caller.
            _applicationService.RelaunchAldeLix(physicalAddresses);
            return Ok();
        }

        [HttpGet]
        [Route("all-applications")]
        public async Task<IHttpActionResult> GetAllApplicationsAsync()
        {
            var result = await _applicationService.GetAllApplicationsAsync();
            return Ok(result);
        }

        [HttpPost]
        [Route("validate-schema")]
        public IHttpActionResult ValidateSchema(SchemaFEValidationViewModel schemaValidation)
        {
            // Ok carries no body, so a failed validation can reach the caller only as an exception
            // thrown by the service.
            _applicationService.ValidateSchemaToFrontEnd(schemaValidation);
            return Ok();
        }


        [HttpPost]
        [Route("create-application")]
        public async Task<IHttpActionResult> CreateAppAsync(
            SchemaDeploymentViewModel schemaDeployment)
        {
            await _applicationService.CreateAppAsync(schemaDeployment);
            return Ok();
        }
        
        [HttpPut]
        [Route("update-application")]
        public async Task<IHttpActionResult> UpdateAppAsync(
            UpdateSchemaDeploymentViewModel schemaDeployment)
        {
            // The update model binds from the body; Ok carries no body.
            await _applicationService.UpdateAppAsync(schemaDeployment);
            return Ok();
        }

        [HttpDelete]
        [Route("remove-application")]
        public async Task<IHttpActionResult> DeleteAppAsync(int applicationId)
        {
            await _applicationService.DeleteAppAsync(applicationId);
            return Ok();
        }
    }
}
