/*
 * Exposes account operations over HTTP under api/Account, covering two-factor setup and checks,
 * email confirmation, profile and password changes, password recovery, API token management and
 * legal consent. Each action awaits one call on the injected IAccountService and wraps the outcome
 * in Ok. A 200 therefore carries either the service result or an empty body when the service
 * returns nothing. The controller keeps no state between requests beyond the service reference, so
 * failures reach the caller only as exceptions thrown by the service. Access is set per action:
 * some are marked CustomAuthorize, one adds a role, one is anonymous.
 */
using System.Threading.Tasks;
using System.Web.Http;
using Gateway.Filters;
using Zenlelin.Domain.Core.Entities;
using Zenlelin.Domain.Core.ViewModels.AccountViewModels;
using Zenlelin.Domain.Core.ViewModels.AccountViewModels.UserModels;
using Zenlelin.Services.Interfaces;

namespace Gateway.Controllers.ApiControllers
{
    [RoutePrefix("api/Account")]
    public class AccountController : ApiController
    {
        /// <summary>
        /// Supplied through the constructor and used by every action.
        /// </summary>
        private readonly IAccountService _accountService;

        public AccountController(IAccountService accountService)
        {
            _accountService = accountService;
        }
        
        /// <summary>
        /// Answers OPTIONS requests with null, so no account data is returned for them.
        /// </summary>
        [HttpOptions]
        public string OptionsPlaylist()
        {
            return null;
        }

        [HttpPost]
        [Route("SetTwoFactorEnabled")]        
        public async Task<IHttpActionResult> SetTwoFactorEnabledAsync(
            SetTwoFactorViewModel setTwoFactor)
        {
            // The bound model goes to the service as is, with no checks in this action, and Ok
            // carries no body.
            await _accountService.SetTwoFactorEnabledAsync(setTwoFactor);
            return Ok();
        }
            
        [HttpPost]
        [Route("IsTwoFactorEnabledForUser")]
        public async Task<IHttpActionResult> IsTwoFactorEnabledForUserAsync(
            UserCredentialsViewModel userCredentials)
        {
            // Carries no authorization attribute, unlike the code generation action below, and
            // returns the service's answer unchanged.
            var result = await _accountService.IsTwoFactorEnabledForUserAsync(userCredentials);
            return Ok(result);
        }


        [HttpGet]
        [CustomAuthorize]
        [Route("GenerateTwoFactorAuthenticationCodes")]
        public async Task<IHttpActionResult> GenerateTwoFactorAuthenticationCodesAsync(string email)
        {
            // email is a simple type, so Web API binds it from the query string; this action does
            // not compare it with the caller's identity.
            var result = await _accountService.GenerateTwoFactorAuthenticationCodesAsync(email);
            return Ok(result);
        }

        
        [HttpPost]
        [Route("ValidateTwoFactorAuthenticationCode")]        
        public async Task<IHttpActionResult> ValidateTwoFactorAuthenticationCodeAsync(
            ValidateTwoFactorAuthViewModel validateTwoFactorAuthenticationModel)
        {
            var result = await _accountService.ValidateTwoFactorAuthenticationCodeAsync(validateTwoFactorAuthenticationModel);
            
            return Ok(result);
        }

        
        [HttpPost]
        [Route("ConfirmEmail")]        
        public async Task<IHttpActionResult> ConfirmEmail(
            ConfirmEmailViewModel model)
        {
            await _accountService.ConfirmEmailAsync(model);
            return Ok();
        }

        [HttpGet]
        [CustomAuthorize]
        [Route("GetCaller")]
        public async Task<IHttpActionResult> GetCaller()
        {
            // Reads the caller's id from the "UserId" claim. If the identity is not a
            // ClaimsIdentity the cast throws InvalidCastException. If the claim is absent,
            // FindFirst returns null and reading Value throws NullReferenceException.
            var userId = ((System.Security.Claims.ClaimsIdentity)User.Identity).FindFirst("UserId").Value;
            // The three false flags are passed by position; what they switch is decided inside
            // GetUserDisplayModelByIdAsync.
            var result = await _accountService.GetUserDisplayModelByIdAsync(userId, false, false, false);
            return Ok(result);
        }

        [HttpGet]
        [CustomAuthorize]
        [Route("getUsersFilteredByEmail")]
        public async Task<IHttpActionResult> getUsersFilteredByEmail([FromUri] string emailFilter = null)
        {
            // When the query string has no emailFilter, the service receives null, and what null
            // selects is decided there.
            var result = await _accountService.GetUserPersonalDataViewModelsFilteredByEmail(emailFilter);
            return Ok(result);
        }


        [HttpGet]
        [CustomAuthorize(Roles = "Category Manager")]
        [Route("GetUsersByCategoryManager")]
        public async Task<IHttpActionResult> GetUsersByCategoryManager()
        {
            var result = await _accountService.GetUsersByCategoryManagerAsync();
            return Ok(result);
        }

        [HttpPost]
        [CustomAuthorize]
        [Route("UpdateProfile")]
        public async Task<IHttpActionResult> UpdateProfile(UpdateProfileViewModel model)
        {
            var result = await _accountService.UpdateProfileAsync(model);
            return Ok(result);
        }

        [HttpPost]
        [Route("ChangePassword")]
        public async Task<IHttpActionResult> ChangePassword(ChangePasswordViewModel model)
        {
            await _accountService.ChangePassword(model);
            return Ok();
        }

        [HttpPost]
        [Route("ChangeExpiredPassword")]
        public async Task<IHttpActionResult> ChangeExpiredPassword(ChangeExpiredPasswordViewModel model)
        {
            await _accountService.ChangeExpiredPassword(model);
            return Ok();
        }

        [HttpGet]
        [Route("CheckIfAuthenticated")]        
        public IHttpActionResult CheckIfAuthenticated()
        {
            // Reports whether the host attached an authenticated identity. The action adds no
            // authorization attribute, so a caller who is not signed in gets Ok(false) rather than
            // a rejection from this controller.
            var result = User.Identity.IsAuthenticated;
            return Ok(result);
        }

        [HttpPost]
        [Route("ForgotPassword")]
        public async Task<IHttpActionResult> ForgotPassword(ForgotPasswordViewModel model)
        {
            await _accountService.ForgotPasswordAsync(model);
            return Ok();
        }

        [HttpPost]
        [Route("ResetPassword")]
        public async Task<IHttpActionResult> ResetPassword(ResetPasswordViewModel model)
        {
            await _accountService.ResetPasswordAsync(model);

            return Ok();
             
        }

        [HttpPost]
        [Route("CalendarType")]        
        public async Task<IHttpActionResult> GetCalendarTypeAsync()
        {
            // Reads no input despite being a POST and returns the service result as is.
            var result = await _accountService.GetCalendarTypeAsync();
            return Ok(result);
        }

        [HttpGet]
        [CustomAuthorize]
        [Route("ApiToken")]
        public async Task<IHttpActionResult> GetApiTokenById(int apiTokenId)
        {
            // apiTokenId is a simple type and binds from the query string.
            var result = await _accountService.GetApiTokenByIdAsync(apiTokenId);
            return Ok(result);
        }

        [HttpGet]
        [CustomAuthorize]
        [Route("UserApiTokens")]
        public async Task<IHttpActionResult> GetUserApiToken(string userId)
        {
            var result = await _accountService.GetUserApiTokensAsync(userId);
            return Ok(result);
        }


        [HttpPost]
        [CustomAuthorize]
        [Route("ApiToken")]
        public async Task<IHttpActionResult> AddUserApiToken(string apiTokenName, string userId)
        {
            var result = await _accountService.AddUserApiTokenAsync(apiTokenName, userId);

            return Ok(result);
        }

   
        /// <summary>
        /// Shares the "ApiToken" route with the get and add actions; the HTTP verb selects which
        /// one runs.
        /// </summary>
        [HttpDelete]
        [CustomAuthorize]
        [Route("ApiToken")]
        public async Task<IHttpActionResult> RevokeUserApiToken(int apiTokenId)
        {
           await _accountService.RevokeUserApiTokenAsync(apiTokenId);

            return Ok();
        }

        [HttpPost]
        [Route("AcceptLegalConsent")]
        public async Task<IHttpActionResult> AcceptLegalConsent()
        {
            // Takes no input, so the service alone decides whose consent is recorded.
            await _accountService.AcceptLegalConsentAsync();

            return Ok();
        }

        /// <summary>
        /// The only action marked AllowAnonymous. It shares the "LegalConsent" route with the POST
        /// below, which requires CustomAuthorize.
        /// </summary>
        [HttpGet]
        [AllowAnonymous]
        [Route("LegalConsent")]
        public async Task<IHttpActionResult> GetLegalConsent()
        {
            var result = await _accountService.GetLegalConsentAsync();

            return Ok(result);
        }

        [HttpPost]
        [CustomAuthorize]
        [Route("LegalConsent")]
        public async Task<IHttpActionResult> AddLegalConsent(LegalConsent legalConsent)
        {
            // legalConsent is a complex type and binds from the request body.
            await _accountService.AddLegalConsentAsync(legalConsent);

            return Ok();
        }
    }
}
