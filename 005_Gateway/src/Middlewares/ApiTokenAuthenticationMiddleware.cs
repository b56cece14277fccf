/*
 * Authenticates requests that carry an API-key Authorization header in the OWIN pipeline. The text
 * after the key prefix is split into a name and a secret. The secret is tried first as the
 * Identity password and then, with the name taken as an email, against that user's stored API
 * token hashes. A found user must then pass account status, activity, email confirmation and
 * password expiry checks, and any failure ends the request with 401 and a short reason code. On
 * success a claims principal with id, email, logon time and roles is put on the request before the
 * next middleware runs.
 */
using log4net;
using Zenlelin.Domain.Core.Constants.Web;
using Zenlelin.Domain.Core.Entities;
using Zenlelin.Domain.Core.Enumerations;
using Zenlelin.Infrastructure.Interfaces;
using Zenlelin.Services.Constants;
using Zenlelin.Web.Data;
using Microsoft.AspNet.Identity;
using Microsoft.Owin;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Web.Http;

namespace Gateway.Middlewares
{
    public class ApiTokenAuthenticationMiddleware : OwinMiddleware
    {
        private readonly IUnitOfWork _unitOfWork;
        private readonly ILog _log;

        public ApiTokenAuthenticationMiddleware(OwinMiddleware next)
            : base(next)
        {
            // The unit of work comes from the Web API dependency resolver once, in the
            // constructor, and is reused by every request this instance handles.
            _unitOfWork = (IUnitOfWork)GlobalConfiguration.Configuration.DependencyResolver.GetService(typeof(IUnitOfWork));
            _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        }

        public async override Task Invoke(IOwinContext context)
        {
            try
            {
                string apiKey = context?.Request?.Headers?[WebConstants.AuthorizationHeaderKey];
                // Requests with no header, or without the API-key prefix, skip all checks and go
                // on to the next middleware with no user set.
                if ((!string.IsNullOrEmpty(apiKey) && apiKey.StartsWith(WebConstants.ApiKeyDomain)))
                {
                    apiKey = apiKey.Remove(0, WebConstants.ApiKeyDomain.Length).Trim();
                    string userName = apiKey.Split(':')[0];
                    string password = apiKey.Substring(userName.Length + 1);
                    // A new Identity user manager over a new database context is built for each
                    // request, and the manager is disposed when the block ends.
                    using (UserManager<ApplicationUser> _userManager = new UserManager<ApplicationUser>(new Microsoft.AspNet.Identity.EntityFramework.UserStore<ApplicationUser>(new ApplicationDbContext())))
                    {
                        var user = await _userManager.FindAsync(userName, password);
                        if (user == null)
                        {
                            // When the secret is not the account password, the name is retried as
                            // an email and the secret is checked against each API token hash of
                            // that user; one successful verification is enough.
                            user = await _userManager.FindByEmailAsync(userName);
                            if (user != null)
                            {
                                var apiUserTokens = await _unitOfWork.UserRepository.GetUserApiTokensAsync(user.Id);
                                if (apiUserTokens == null || !apiUserTokens.Any(ut => _userManager.PasswordHasher.VerifyHashedPassword(ut.ApiTokenHash, password) == PasswordVerificationResult.Success))
                                {
                                    _log.Info($"Failed login attempt for user {userName}. User does not exist");
                                    context.Response.StatusCode = 401;
                                    await context.Response.WriteAsync("unknown_user");
                                    return;
                                }
                            }
                            else
                            {
                                _log.Info($"Failed login attempt for user {userName}. User does not exist");
                                context.Response.StatusCode = 401;
                                await context.Response.WriteAsync("unknown_user");
                                return;
                            }
                        }

                        // The checks run in this order, so a user who is both disabled and
                        // inactive gets "disabled_account".
                        if (user.AccountStatus == AccountStatus.Disabled)
                        {
                            _log.Info($"Failed login attempt for user {userName}. Account disabled");
                            context.Response.StatusCode = 401;
                            await context.Response.WriteAsync("disabled_account");
                            return;
                        }

                        if (!user.IsActive)
                        {
                            _log.Info($"Failed login attempt for user {userName}. Inactive user");
                            context.Response.StatusCode = 401;
                            await context.Response.WriteAsync("deleted_user");
                            return;
                        }

                        if (user.ShouldConfirmEmail && !user.EmailConfirmed)
                        {
                            _log.Info($"Failed login attempt for user {userName}. Inconfirmed user");
                            context.Response.StatusCode = 401;
                            await context.Response.WriteAsync("unconfirmed_user");
                            return;
                        }

                        if (user.ShouldPasswordExpire)
                        {
                            // Expiry counts from the last password change in local time: if the
                            // constant were 90, a password changed on day 0 would be rejected from
                            // just after day 90.
                            if (DateTime.Now > user.LastPasswordUpdateDate.AddDays(ValueConstants.DefaultPasswordExpirationDays))
                            {
                                _log.Info($"Failed login attempt for user {userName}. Password Expired");
                                context.Response.StatusCode = 401;
                                await context.Response.WriteAsync("password_expired");
                                return;
                            }
                        }

                        // LoggedOn holds local time formatted with the current culture.
                        var claims = new List<Claim>()
                        {
                            new Claim("UserId", user.Id),
                            new Claim("Email", user.Email),
                            new Claim("LoggedOn", DateTime.Now.ToString())
                        };

                        var roles = _userManager.GetRoles(user.Id).ToList();
                        roles.ForEach(role =>
                        {
                            claims.Add(new Claim(ClaimTypes.Role, role));
                        });

                        // The identity carries the API-key authentication type, and later
                        // middleware, such as the license check, reads this principal from the
                        // request.
                        context.Request.User = new ClaimsPrincipal(new ClaimsIdentity(claims, WebConstants.ApiKeyAuthenticationType));
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one from parsing or the database, is only logged, and
                // the request still continues without a user.
                _log.Error(ex.Message);
            }

            // Reached after successful authentication, after an exception, and for headers that
            // did not match; only the 401 branches return before it.
            await this.Next.Invoke(context);
        }
    }
}
