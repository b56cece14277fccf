/*
 * A Web API authorization attribute that runs the standard authorize check and then, for
 * authenticated claims identities, rejects tokens that are stale or revoked. It reads the UserId,
 * LoggedOn and ApiTokenId claims, checks that any referenced API token still exists and belongs to
 * the user, and asks the user service whether the user must log in again since the LoggedOn time.
 * Rejections are thrown as exceptions rather than set as responses. HandleUnauthorizedRequest
 * splits base failures into the default 401 for anonymous callers and a forbidden exception for
 * authenticated ones.
 */
using log4net;
using Zenlelin.Common;
using Zenlelin.Domain.Core.Constants.Web;
using Zenlelin.Domain.Core.Exceptions;
using Zenlelin.Infrastructure.Interfaces;
using Zenlelin.Infrastructure.Util;
using Zenlelin.Services.Interfaces;
using System;
using System.Linq;
using System.Reflection;
using System.Security.Claims;
using System.Web.Http;
using System.Web.Http.Controllers;

namespace Gateway.Filters
{
    internal class CustomAuthorizeAttribute : AuthorizeAttribute
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public override void OnAuthorization(HttpActionContext actionContext)
        {
            // If the base check fails, HandleUnauthorizedRequest either sets a 401 response or
            // throws; for an anonymous caller the checks below are skipped anyway.
            base.OnAuthorization(actionContext);

            if (actionContext.RequestContext.Principal.Identity.IsAuthenticated)
            {
                var claimsIdentity = actionContext.RequestContext.Principal.Identity as ClaimsIdentity;
                if (claimsIdentity != null)
                {
                    var userId = claimsIdentity.Claims.FirstOrDefault(x => x.Type == "UserId")?.Value;

                    // A missing or unparsable LoggedOn claim rejects the request even when there
                    // is no UserId claim.
                    if (!DateTime.TryParse(claimsIdentity.Claims.FirstOrDefault(x => x.Type == "LoggedOn")?.Value,
                        out var logTime))
                    {
                        throw new UnauthorizedAccessException(ExceptionMessagesWebConstants.AuthenticationExpired);
                    }

                    if (userId != null)
                    {
                        var apiTokenId = claimsIdentity.Claims.FirstOrDefault(x => x.Type == "ApiTokenId")?.Value;

                        // An absent ApiTokenId claim skips the token check, while a present one
                        // must parse as an int, or int.Parse throws FormatException.
                        ValidateApiToken(apiTokenId, userId);

                        var userApiService = (IUserDapperService)GlobalConfiguration.Configuration.DependencyResolver
                            .GetService(typeof(IUserDapperService));
                        // The parsed log-on time lets the service reject sessions begun before the
                        // account changed.
                        if (userApiService.CheckIfUserMustRelogin(userId, logTime))
                        {
                            throw new UnauthorizedAccessException(ExceptionMessagesWebConstants.AccountChanged);
                        }

                    }
                }
            }
        }

        protected override void HandleUnauthorizedRequest(HttpActionContext ctx)
        {
            //if not authenticated
            if (!ctx.RequestContext.Principal.Identity.IsAuthenticated)
            {
                base.HandleUnauthorizedRequest(ctx);
            }
            //if authenticated but not authorized - return error
            else
            {
                throw new AccessForbiddenException(
                    ExceptionMessagesWebConstants.YouHaveNotPermissionToPerformAction);
            }
        }

        private void ValidateApiToken(string apiTokenId, string userId)
        {
            if (apiTokenId != null)
            {
                var uow = (IUnitOfWork)GlobalConfiguration.Configuration.DependencyResolver.GetService(typeof(IUnitOfWork));
                var apiToken =
                    uow.UserRepository.GetUserApiTokenById(int.Parse(apiTokenId));
                // The request is rejected both when the token row is gone and when the token
                // belongs to a different user.
                if (apiToken == null || (apiToken != null && apiToken.UserId != userId))
                {
                    throw new UnauthorizedAccessException(ExceptionMessagesWebConstants.ApiKeyRevoked);
                }
            }
        }
    }
}
