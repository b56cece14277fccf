/*
 * Exposes account administration over Web API. Each action hands its bound input to the injected
 * IAccountService, awaits it, and returns 200 OK, with a body only where the service returns a
 * value. Routes come from attribute routing under api/Admin/AccountManagement. The class-level
 * attribute names Category Manager and Administrator, while ChangeStatus and GetUsersByCompany
 * carry a second, Administrator-only attribute. The controller keeps no state beyond the service
 * reference and catches nothing, so service exceptions reach the Web API pipeline.
 */
namespace Gateway.Areas.Admin.Controllers
{
    using System.Threading.Tasks;
    using System.Web.Http;
    using Filters;
    using Zenlelin.Domain.Core.ViewModels.AccountViewModels.UserModels;
    using Zenlelin.Services.Interfaces;

    [RoutePrefix("api/Admin/AccountManagement")]
    [CustomAuthorize(Roles ="Category Manager,Administrator")]
    public class AccountManagementController : ApiController
    {
        private readonly IAccountService _accountService;

        public AccountManagementController(IAccountService accountService)
        {
            _accountService = accountService;
        }


        /// <summary>
        /// Answers OPTIONS requests with a null result and has no Route attribute of its own.
        /// </summary>
        [HttpOptions]
        public string OptionsPlaylist()
        {
            return null;
        }

        [HttpPost]
        [Route("RegisterUser")]
        public async Task<IHttpActionResult> RegisterUser(RegisterAccountViewModel model)
        {
            await _accountService.RegisterUserAsync(model);
            return Ok();
        }

        [HttpPut]
        [Route("UpdateUser")]
        public async Task<IHttpActionResult> UpdateUser(UpdateAccountViewModel model)
        {
            await _accountService.UpdateUserAsync(model);
            return Ok();
        }
        
        [CustomAuthorize(Roles = "Administrator")]
        [HttpPut]
        [Route("ChangeStatus")]
        public async Task<IHttpActionResult> ChangeStatus(Zenlelin.Domain.Core.ViewModels.AccountViewModels.ChangeAccountStatusViewModel model)
        {
            var result = await _accountService.ChangeStatus(model);
            return Ok(result);
        }

        /// <summary>
        /// The id comes from the URL path as a string and is passed on without checks.
        /// </summary>
        [HttpDelete]
        [Route("DeleteAccount/{id}")]
        public async Task<IHttpActionResult> DeleteAccount(string id)
        {
            await _accountService.DeleteAccountAsync(id);
            return Ok();
        }

        [CustomAuthorize(Roles = "Administrator")]
        [HttpGet]
        [Route("GetUsersByCompany")]
        public async Task<IHttpActionResult> GetUsersByCompany()
        {
            var result = await _accountService.GetUserDisplayModelsByCompanyAsync();
            return Ok(result);
        }

        [HttpGet]
        [Route("GetUsersByCategoryManager")]
        public async Task<IHttpActionResult> GetUsersByCategoryManager()
        {
            var result = await _accountService.GetUsersByCategoryManagerAsync();
            return Ok(result);
        }
        
    }
}
