/*
 * Issues OAuth access tokens through the resource-owner password grant, choosing how to find the
 * user from the request path: /androidToken, /apiToken, or any other path such as /token.
 * GrantResourceOwnerCredentials calls GetUserAsync, then runs a fixed series of account checks
 * where the first failure sets an error and stops. On success it builds the claims and ticket
 * properties, which TokenEndpoint later copies into the token response. Refresh requests reuse the
 * stored ticket without rerunning any check. A failed-login counter is shared by every request
 * this instance handles.
 */
namespace Gateway.Authentication
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Security.Claims;
    using System.Threading.Tasks;
    using System.Web.Configuration;
    using System.Web.Http;
    using Google.Authenticator;
    using Zenlelin.Common.Encryption;
    using Zenlelin.Common.Domain.Constants.Licensing;
    using Zenlelin.Domain.Core.Constants.Desktop;
    using Zenlelin.Domain.Core.Enumerations;
    using Zenlelin.Infrastructure.Interfaces;
    using Zenlelin.Services.Constants;
    using Zenlelin.Web.Data;
    using log4net;
    using Microsoft.AspNet.Identity;
    using Microsoft.AspNet.Identity.EntityFramework;
    using Microsoft.Owin.Security;
    using Microsoft.Owin.Security.OAuth;

    public class ApplicationOAuthProvider : OAuthAuthorizationServerProvider, IAuthAuthorizationServerProviderCommonEdition, IAuthAuthorizationServerProviderDesktopEdition, IAuthAuthorizationServerProviderAndroidEdition
    {
        /// <summary>
        /// Receives the authentication log lines, including one line per failed attempt with the
        /// running failure count.
        /// </summary>
        private readonly ILog _log;
        /// <summary>
        /// When true, only users holding the Administrator or Category Manager role may obtain a
        /// token.
        /// </summary>
        private readonly bool _onlyAdminAllowed;
        /// <summary>
        /// Resolved once in the constructor and used only to load a user's API tokens on the
        /// /apiToken path.
        /// </summary>
        private readonly IUnitOfWork _unitOfWork;

        /// <summary>
        /// Incremented before each failure is logged and reset to zero on success, so the logged
        /// number counts consecutive failures across all users served by this instance, not per
        /// user.
        /// </summary>
        private int _loginAttempts;

        public ApplicationOAuthProvider(ILog log, bool onlyAdminAllowed)
        {
            _log = log;
            _onlyAdminAllowed = onlyAdminAllowed;
            // The `as` cast yields null if the resolver returns nothing or an object of another
            // type.
            _unitOfWork = GlobalConfiguration.Configuration.DependencyResolver.GetService(typeof(IUnitOfWork)) as IUnitOfWork;
        } 

        #region CommonEdition

       
        /// <summary>
        /// Marks every client as validated without reading a client id or secret, so each request
        /// proceeds to the credential grant.
        /// </summary>
        public override async Task ValidateClientAuthentication(OAuthValidateClientAuthenticationContext context)
        {
            context.Validated();
        }

        public override async Task GrantResourceOwnerCredentials(OAuthGrantResourceOwnerCredentialsContext context)
        {
            try
            {
                // CORS headers are written first so they are present on both error and success
                // responses.
                context.OwinContext.Response.Headers["Access-Control-Allow-Origin"] = "*";
                context.OwinContext.Response.Headers.Add("Access-Control-Allow-Private-Network", new[] { "*" });

                // A fresh user manager and database context are created per request and disposed
                // when the using block ends.
                using (var _userManager = new UserManager<ApplicationUser>(new UserStore<ApplicationUser>(new ApplicationDbContext())))
                {
                    _log.Info("User " + context.UserName + " authentication");

                    var claims = new List<Claim>();
                    // The claims list is created before the lookup because the /apiToken path may
                    // add an ApiTokenId claim while finding the user.
                    ApplicationUser user = await GetUserAsync(context, _userManager, claims);

                    // Null covers an unknown name, a wrong password and a failed Android private
                    // code alike; all are reported as unknown_user.
                    if (user == null)
                    {
                        _log.Info(string.Format("{0} Failed login attempt for user {1}. User does not exist", ++_loginAttempts, context.UserName));
                        context.SetError("unknown_user");
                        return;
                    }

                    if (user.AccountStatus == AccountStatus.Disabled)
                    {
                        _log.Info(string.Format("{0} Failed login attempt for user {1}. Account disabled", ++_loginAttempts, context.UserName));
                        context.SetError("disabled_account");
                        return;
                    }

                    if (!user.IsActive)
                    {
                        _log.Info(string.Format("{0} Failed login attempt for user {1}. Account inactive", ++_loginAttempts, context.UserName));
                        context.SetError("deleted_user");
                        return;
                    }

                    claims.Add(new Claim("UserId", user.Id));
                    claims.Add(new Claim("Email", user.Email));
                    // Stored as server local time, formatted with the current culture.
                    claims.Add(new Claim("LoggedOn", DateTime.Now.ToString()));

                    var roles = _userManager.GetRoles(user.Id).ToList();

                    roles.ForEach(role =>
                    {
                        // This URI is the value of ClaimTypes.Role, so the resulting identity's
                        // IsInRole recognizes these roles.
                        claims.Add(new Claim("http://schemas.microsoft.com/ws/2008/06/identity/claims/role", role));
                    });

                    var isAdmin = roles.Contains("Administrator");
                    var isAndroidLogin = this.IsAndroidAuthentication(context);

                    var isCategoryManager = roles.Contains("Category Manager");

                    if (isAndroidLogin)
                    {
                        // The form is read only for Android logins; the claim is added only when
                        // physical_address was posted.
                        var form = await context.Request.ReadFormAsync();

                        if (form["physical_address"] != null)
                        {
                            claims.Add(new Claim("MachinePhysicalAddress", form["physical_address"]));
                        }
                    }

                    // Checked after roles are known; for example, a user holding only a Category
                    // Manager role still passes when the restriction is on.
                    if (_onlyAdminAllowed && !(isAdmin || isCategoryManager))
                    {
                        _log.Info(string.Format("{0} Failed login attempt for user {1}. The lack of permissions", ++_loginAttempts, context.UserName));
                        context.SetError("You don't have permission to login");
                        return;
                    }

                    if (user.ShouldConfirmEmail && !user.EmailConfirmed)
                    {
                        _log.Info(string.Format("{0} Failed login attempt for user {1}. Inconfirmed user", ++_loginAttempts, context.UserName));
                        context.SetError("unconfirmed_user");
                        return;
                    }

                    if (user.ShouldPasswordExpire)
                    {
                        // For example, if the expiration were 90 days, a password last updated at
                        // noon on day 0 is rejected from noon on day 90 onward.
                        if (DateTime.Now > user.LastPasswordUpdateDate.AddDays(ValueConstants.DefaultPasswordExpirationDays))
                        {
                            _log.Info(string.Format("{0} Failed login attempt for user {1}. Password Expired", ++_loginAttempts, context.UserName));
                            context.SetError("password_expired");
                            return;
                        }
                    }

                    // The Android path skips the second factor; other paths must post a code_digit
                    // field, which is checked against the user's key.
                    if (user.TwoFactorEnabled && !this.IsAndroidAuthentication(context))
                    {
                        var form = await context.Request.ReadFormAsync();

                        if (!ValidateTwoFactorAuthenticationCode(user, form["code_digit"]))
                        {
                            _log.Info(string.Format("{0} Failed login attempt for user {1}", ++_loginAttempts, context.UserName));
                            context.SetError("invalid_code");
                            return;
                        }
                    }

                    // Only the /token path records the login date; API-token and Android logins
                    // leave LastLoginDate unchanged.
                    if (this.IsGatewayTokenAuthentication(context))
                    {
                        user.LastLoginDate = DateTime.Now;
                        await _userManager.UpdateAsync(user);
                    }

                    // These entries become ticket properties that TokenEndpoint copies into the
                    // token response; roles are comma-joined, for example "Administrator,Category
                    // Manager".
                    Dictionary<string, string> data = new Dictionary<string, string>
                    {
                        {"roles", string.Join(",", roles)},
                        {"UserId", user.Id}
                    };

                    // Added only while consent is still pending, with the value "True"; otherwise
                    // the key is absent from the response.
                    if (user.ShouldAcceptLegalConsent && !user.IsLegalConsentAccepted)
                    {
                        data.Add("ShouldAcceptLegalConsent", user.ShouldAcceptLegalConsent.ToString());
                    }

                    var properties = new AuthenticationProperties(data);
                    var ticket = new AuthenticationTicket(new ClaimsIdentity(claims, context.Options.AuthenticationType), properties);

                    // The counter is reset only after every check has passed.
                    _loginAttempts = 0;
                    _log.Info("User " + context.UserName + " successfully authenticaticated");
                    context.Validated(ticket);
                }
            }
            catch (Exception ex)
            {
                // Every exception, including the one thrown by
                // ValidateTwoFactorAuthenticationCode, is reported to the client as the same
                // database-connection error.
                _log.Error(ex.Message);
                _log.Error(ReportErrorMessages.UnableToConnectToDatabaseEngine);
                context.SetError(ReportErrorMessages.UnableToConnectToDatabaseEngine);
            }
        }
       
        public override Task TokenEndpoint(OAuthTokenEndpointContext context)
        {
            // Copies every ticket property, such as roles, UserId and the consent flag, so the
            // client sees them next to the access token.
            foreach (var property in context.Properties.Dictionary)
            {
                context.AdditionalResponseParameters.Add(property.Key, property.Value);
            }

            return Task.FromResult<object>(null);
        }

        #endregion

        
        #region Desktop Edition

        private bool IsAndroidAuthentication(OAuthGrantResourceOwnerCredentialsContext context)
        {
            // Exact, case-sensitive path comparison; /AndroidToken would fall through to the
            // password lookup.
            return context.Request.Path.Value == "/androidToken";
        }

        private async Task<bool> ValidateAndroidPrivateCodeAsync(OAuthGrantResourceOwnerCredentialsContext context)
        {
            // The code file is single-use: it is deleted as soon as it is read, whether or not the
            // posted code matches, and a missing file always fails.
            var filePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Content\\privateCode.txt");

            if (File.Exists(filePath))
            {
                string authCodeFromFile = File.ReadAllText(filePath);
                File.Delete(filePath);

                var form = await context.Request.ReadFormAsync();
                string tokenRequest = form["private_code"];
                // The posted private_code is decrypted and must equal the file text exactly, with
                // no trimming or case folding.
                string decriptedToken = EncDec.Decrypt(tokenRequest, true, LicensingConstants.EncDecRenmeMexSecretKey);

                return decriptedToken == authCodeFromFile;
            }

            return false;
        }

       

        public override Task GrantRefreshToken(OAuthGrantRefreshTokenContext context)
        {
            // Reissues the stored ticket unchanged, so roles, LoggedOn and other claims stay as
            // first issued and account status is not checked again.
            context.Validated(context.Ticket);
            return Task.FromResult<object>(null);
        }

        #endregion

            #region Common

        private bool IsApiTokenAuthentication(OAuthGrantResourceOwnerCredentialsContext context)
        {
            return context.Request.Path.Value == "/apiToken";
        }

        private bool IsGatewayTokenAuthentication(OAuthGrantResourceOwnerCredentialsContext context)
        {
            return context.Request.Path.Value == "/token";
        }

        /// <summary>
        /// Android logins need the private code and are then found by email with no password check;
        /// /apiToken tries the password first and then each stored API token hash, adding an
        /// ApiTokenId claim for the first match; all other paths use name and password.
        /// </summary>
        private async Task<ApplicationUser> GetUserAsync(OAuthGrantResourceOwnerCredentialsContext context, UserManager<ApplicationUser> _userManager, List<Claim> claims)
        {
            if (this.IsAndroidAuthentication(context))
            {
                if (!await ValidateAndroidPrivateCodeAsync(context))
                {
                    return null;
                }

                return await _userManager.FindByEmailAsync(context.UserName);
            }

            if (this.IsApiTokenAuthentication(context))
            {
                // A normal password is tried first, so an API token is checked only when the
                // password lookup fails.
                var user = await _userManager.FindAsync(context.UserName, context.Password);

                if (user == null)
                {
                    user = await _userManager.FindByEmailAsync(context.UserName);

                    if (user == null)
                    {
                        return null;
                    }

                    var apiTokens = await _unitOfWork.UserRepository.GetUserApiTokensAsync(user.Id);

                    if (apiTokens != null && apiTokens.Any())
                    {
                        foreach (var apiToken in apiTokens)
                        {
                            if (_userManager.PasswordHasher.VerifyHashedPassword(apiToken.ApiTokenHash, context.Password) == PasswordVerificationResult.Success)
                            {
                                claims.Add(new Claim("ApiTokenId", apiToken.Id.ToString()));
                                return user;
                            }
                        }
                    }

                    // Reached when the user exists but the password matched neither the account
                    // password nor any API token.
                    return null;
                }

                return user;
            }

            return await _userManager.FindAsync(context.UserName, context.Password);
        }

        /// <summary>
        /// Throws rather than returning false for a missing, disabled or inactive user; the
        /// caller's catch turns that into the database-connection error.
        /// </summary>
        private bool ValidateTwoFactorAuthenticationCode(ApplicationUser user, string code)
        {
            if (user == null || user.AccountStatus == AccountStatus.Disabled || !user.IsActive)
            {
                throw new Exception("unknown_user");
            }

            string twoFactorAuthSubKey = WebConfigurationManager.AppSettings["TwoFactorAuthSubKey"];
            // The authenticator key is the user's Id followed by the TwoFactorAuthSubKey app
            // setting, so every user gets a distinct key built from one shared setting.
            string combinedTwoFactorAuthKey = user.Id + twoFactorAuthSubKey;

            var twoFactorAuthenticator = new TwoFactorAuthenticator();

            return twoFactorAuthenticator.ValidateTwoFactorPIN(combinedTwoFactorAuthKey, code, false);
        }

        #endregion

    }
}
