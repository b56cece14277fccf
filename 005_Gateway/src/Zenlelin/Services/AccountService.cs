/*
 * Account operations for the signed-in caller and the caller's company. Every public method builds
 * its own Identity user manager with CreateUserManager, disposes it at the end, and reads the
 * caller's id and company from the current-user service. Access is decided in this class by the
 * private guards: FindCallerAsync for the caller's own account, FindCompanyUserAsync for other
 * accounts of the same company, and ThrowIfNotAdministrator or ThrowIfNotCallerOrAdministrator
 * where the administrator role matters. Each password change ends in MarkPasswordUpdatedAsync, and
 * API tokens are stored only as a hash and returned with the hash cleared.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Linq;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Dapper;
using Google.Authenticator;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.EntityFramework;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.Owin.Security.DataProtection;
using Zenlelin.Domain.Core.Constants.Web;
using Zenlelin.Domain.Core.Entities;
using Zenlelin.Domain.Core.Enumerations;
using Zenlelin.Domain.Core.Exceptions;
using Zenlelin.Domain.Core.ViewModels.AccountViewModels;
using Zenlelin.Domain.Core.ViewModels.AccountViewModels.UserModels;
using Zenlelin.Infrastructure.Interfaces;
using Zenlelin.Infrastructure.Util;
using Zenlelin.Services.Interfaces;
using Zenlelin.Web.Data;

namespace Zenlelin.Services
{
    /// <summary>
    /// Accounts over the Identity user manager and the user repository. Two-factor codes use the key the sign-in checks
    /// (the user's id and Web.config's TwoFactorAuthSubKey); confirmation and reset e-mails go through SmtpClient with
    /// Web.config's system.net/mailSettings and link to the web client (appSetting angularClientHost).
    /// </summary>
    public class AccountService : IAccountService
    {
        /// <summary>
        /// Compared with exact, case-sensitive string equality against the names Identity returns,
        /// so it must match the stored role's Name exactly.
        /// </summary>
        private const string AdministratorRole = "Administrator";

        private readonly IUnitOfWork _unitOfWork;
        /// <summary>
        /// Read afresh in every method through UserId.Value and CompanyId.Value; this class never
        /// keeps the caller's id or company itself.
        /// </summary>
        private readonly ICurrentUserDataService _currentUserDataService;

        public AccountService(IUnitOfWork unitOfWork, ICurrentUserDataService currentUserDataService)
        {
            _unitOfWork = unitOfWork;
            _currentUserDataService = currentUserDataService;
        }

        /// <summary>
        /// Turns the caller's own flag on or off without asking for a code;
        /// IsTwoFactorEnabledForUserAsync reads the flag back.
        /// </summary>
        public async Task SetTwoFactorEnabledAsync(SetTwoFactorViewModel setTwoFactor)
        {
            using (var userManager = CreateUserManager())
            {
                var user = await FindCallerAsync(userManager);
                user.TwoFactorEnabled = setTwoFactor.TwoFactorEnabled;
                await userManager.UpdateAsync(user);
            }
        }

        public async Task<bool> IsTwoFactorEnabledForUserAsync(UserCredentialsViewModel userCredentials)
        {
            using (var userManager = CreateUserManager())
            {
                // FindAsync checks the password as well, so a wrong password and a disabled flag
                // both give false, and the answer does not show whether the address has an
                // account.
                var user = await userManager.FindAsync(userCredentials.Email, userCredentials.Password);
                return user != null && user.TwoFactorEnabled;
            }
        }

        public async Task<object> GenerateTwoFactorAuthenticationCodesAsync(string email)
        {
            using (var userManager = CreateUserManager())
            {
                var user = await userManager.FindByEmailAsync(email);
                // An unknown address and another user's address throw the same forbidden error, so
                // only the caller can fetch the setup code.
                if (user == null || user.Id != _currentUserDataService.UserId.Value)
                {
                    throw new AccessForbiddenException(ExceptionMessagesWebConstants.YouHaveNotPermissionToPerformAction);
                }

                // The secret comes from TwoFactorKey, the same key
                // ValidateTwoFactorAuthenticationCodeAsync checks, so a pairing made here keeps
                // working until the user's id or TwoFactorAuthSubKey changes. The last argument
                // marks the key as not Base32 and must agree with the one passed to
                // ValidateTwoFactorPIN.
                return new TwoFactorAuthenticator().GenerateSetupCode("Zenlelin", user.Email, TwoFactorKey(user), false);
            }
        }

        public async Task<bool> ValidateTwoFactorAuthenticationCodeAsync(ValidateTwoFactorAuthViewModel model)
        {
            using (var userManager = CreateUserManager())
            {
                var user = await userManager.FindByEmailAsync(model.Email);
                // The account is taken from the model, not the caller, so this needs no signed-in
                // caller. An unknown address gives false, the same as a wrong code.
                return user != null && new TwoFactorAuthenticator().ValidateTwoFactorPIN(TwoFactorKey(user), model.Code, false);
            }
        }

        public async Task ConfirmEmailAsync(ConfirmEmailViewModel model)
        {
            using (var userManager = CreateUserManager())
            {
                // An empty id is passed instead of null. An unknown id gives not-found before the
                // code is checked, and a bad or expired code surfaces through ThrowIfFailed with
                // Identity's error text.
                if (await userManager.FindByIdAsync(model.UserId ?? "") == null)
                {
                    throw new RecordNotFoundException("User not found.");
                }

                ThrowIfFailed(await userManager.ConfirmEmailAsync(model.UserId, model.Code));
            }
        }

        public async Task<object> GetUserDisplayModelByIdAsync(string userId, bool includeMachines, bool includeMonitors, bool includeCategories)
        {
            using (var userManager = CreateUserManager())
            {
                // The three include flags are not read; the display model is the same whatever
                // they hold.
                var user = await userManager.FindByIdAsync(userId) ?? throw new RecordNotFoundException("User not found.");
                return ToDisplayModel(userManager, user);
            }
        }

        public async Task<object> GetUserPersonalDataViewModelsFilteredByEmail(string emailFilter)
        {
            // Ids come from the repository, given the caller's company and the filter. Each id is
            // then loaded through Identity one at a time, one query per user.
            var userIds = await _unitOfWork.UserRepository.GetUserIdsByCompanyAsync(_currentUserDataService.CompanyId.Value, emailFilter);
            using (var userManager = CreateUserManager())
            {
                var users = new List<object>();
                foreach (var userId in userIds)
                {
                    var user = await userManager.FindByIdAsync(userId);
                    // Only the id, address and user name leave this method, fewer fields than
                    // ToDisplayModel gives.
                    users.Add(new { user.Id, user.Email, user.UserName });
                }

                return users;
            }
        }

        /// <summary>
        /// The active users of the caller's company that are not administrators.
        /// </summary>
        public async Task<object> GetUsersByCategoryManagerAsync()
        {
            using (var userManager = CreateUserManager())
            {
                // GetRoles is a synchronous query per user and is run again inside ToDisplayModel,
                // so each user's roles are read twice.
                return (await GetCompanyUsersAsync(userManager)).Where(user => !userManager.GetRoles(user.Id).Contains(AdministratorRole))
                    .Select(user => ToDisplayModel(userManager, user)).ToList();
            }
        }

        public async Task<object> GetUserDisplayModelsByCompanyAsync()
        {
            using (var userManager = CreateUserManager())
            {
                return (await GetCompanyUsersAsync(userManager)).Select(user => ToDisplayModel(userManager, user)).ToList();
            }
        }

        public async Task<object> UpdateProfileAsync(UpdateProfileViewModel model)
        {
            using (var userManager = CreateUserManager())
            {
                // Only the e-mail can change here. SetEmailAsync leaves the user as it is for an
                // empty or same address, and a new address also becomes the user name and loses
                // its confirmation.
                var user = await FindCallerAsync(userManager);
                await SetEmailAsync(userManager, user, model.Email);
                await userManager.UpdateAsync(user);
                return ToDisplayModel(userManager, user);
            }
        }

        public async Task ChangePassword(ChangePasswordViewModel model)
        {
            using (var userManager = CreateUserManager())
            {
                var user = await FindCallerAsync(userManager);
                // The old password is checked by Identity inside ChangePasswordAsync.
                await ChangePasswordAsync(userManager, user, model.OldPassword, model.NewPassword);
            }
        }

        public async Task ChangeExpiredPassword(ChangeExpiredPasswordViewModel model)
        {
            using (var userManager = CreateUserManager())
            {
                // The account is named by address, so this needs no signed-in caller. An unknown
                // address throws the same text as a wrong-password failure, so the reply does not
                // tell which one was wrong.
                var user = await userManager.FindByEmailAsync(model.Email) ?? throw new ArgumentException("Incorrect password.");
                await ChangePasswordAsync(userManager, user, model.OldPassword, model.NewPassword);
            }
        }

        /// <summary>
        /// Mails a reset link to an active account; for any other address nothing is sent and nothing is told.
        /// </summary>
        public async Task ForgotPasswordAsync(ForgotPasswordViewModel model)
        {
            using (var userManager = CreateUserManager())
            {
                var user = await userManager.FindByEmailAsync(model.Email ?? "");
                // IsActive false marks an account that DeleteAccountAsync removed, and Disabled is
                // a status set through ChangeStatus.
                if (user == null || !user.IsActive || user.AccountStatus == AccountStatus.Disabled)
                {
                    return;
                }

                // The token comes from the DPAPI-backed provider set in CreateUserManager, which
                // ResetPasswordAsync's manager gets as well. ClientLink escapes it for the query
                // string.
                var code = await userManager.GeneratePasswordResetTokenAsync(user.Id);
                SendMail(user.Email, "Reset your password",
                    $"Set a new password for {user.Email}: {ClientLink("reset-password", ("email", user.Email), ("code", code))}");
            }
        }

        public async Task ResetPasswordAsync(ResetPasswordViewModel model)
        {
            using (var userManager = CreateUserManager())
            {
                var user = await userManager.FindByEmailAsync(model.Email ?? "") ?? throw new ArgumentException("Invalid token.");
                // A bad or expired code throws Identity's message through ThrowIfFailed, so the
                // expiry below restarts only after a successful reset.
                ThrowIfFailed(await userManager.ResetPasswordAsync(user.Id, model.Code, model.Password));
                await MarkPasswordUpdatedAsync(userManager, user.Id);
            }
        }

        /// <summary>
        /// The calendar of the server's culture, which dates are shown in.
        /// </summary>
        public Task<object> GetCalendarTypeAsync()
        {
            // Gives the type name only, for example GregorianCalendar.
            return Task.FromResult<object>(CultureInfo.CurrentCulture.Calendar.GetType().Name);
        }

        public Task<UserApiToken> GetApiTokenByIdAsync(int apiTokenId)
        {
            // FindOwnApiToken throws for an unknown id, and for another user's token unless the
            // caller is an administrator.
            var apiToken = FindOwnApiToken(apiTokenId);
            // Blanks the hash on the returned object, so it never goes back to the client.
            apiToken.ApiTokenHash = null;
            return Task.FromResult(apiToken);
        }

        public async Task<IEnumerable<UserApiToken>> GetUserApiTokensAsync(string userId)
        {
            // An empty userId lists the caller's own tokens; another user's list needs the
            // administrator role.
            var apiTokens = (await _unitOfWork.UserRepository.GetUserApiTokensAsync(ThrowIfNotCallerOrAdministrator(userId))).ToList();
            apiTokens.ForEach(apiToken => apiToken.ApiTokenHash = null);
            return apiTokens;
        }

        /// <summary>
        /// Makes a new secret for the user, keeps only its hash and returns the secret: it is shown this once.
        /// </summary>
        public async Task<string> AddUserApiTokenAsync(string apiTokenName, string userId)
        {
            userId = ThrowIfNotCallerOrAdministrator(userId);
            // 32 random bytes from the system generator give 256 bits. Their Base64 form is 44
            // characters ending in one '='.
            var secret = new byte[32];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(secret);
            }

            // Makes the string URL-safe Base64 without padding: '=' is dropped, '+' becomes '-'
            // and '/' becomes '_'. This leaves 43 characters that pass through headers and query
            // strings unchanged.
            var apiTokenSecret = Convert.ToBase64String(secret).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            await _unitOfWork.UserRepository.AddUserApiTokenAsync(new UserApiToken
            {
                UserId = userId,
                Name = apiTokenName,
                ApiTokenHash = new PasswordHasher().HashPassword(apiTokenSecret),
                DateCreated = DateTime.Now
            });
            return apiTokenSecret;
        }

        public async Task RevokeUserApiTokenAsync(int apiTokenId)
        {
            // Ownership is checked before the delete, so another user's id is refused rather than
            // removed.
            await _unitOfWork.UserRepository.DeleteUserApiTokenAsync(FindOwnApiToken(apiTokenId).Id);
        }

        public async Task AcceptLegalConsentAsync()
        {
            using (var userManager = CreateUserManager())
            {
                var user = await FindCallerAsync(userManager);
                // Only a flag is stored; nothing records which consent text was accepted.
                user.IsLegalConsentAccepted = true;
                await userManager.UpdateAsync(user);
            }
        }

        public Task<LegalConsent> GetLegalConsentAsync()
        {
            // Needs no role, unlike AddLegalConsentAsync.
            return _unitOfWork.UserRepository.GetLatestLegalConsentAsync();
        }

        public async Task AddLegalConsentAsync(LegalConsent legalConsent)
        {
            // The administrator check comes before any look at the input.
            ThrowIfNotAdministrator();
            if (string.IsNullOrWhiteSpace(legalConsent?.Text))
            {
                throw new ArgumentException("The legal consent has no text.");
            }

            // Overwrites any date the caller sent.
            legalConsent.DateCreated = DateTime.Now;
            await _unitOfWork.UserRepository.AddLegalConsentAsync(legalConsent);
        }

        /// <summary>
        /// Adds an account to the caller's company; only administrators make administrators. An account that must
        /// confirm its e-mail is sent the confirmation link.
        /// </summary>
        public async Task RegisterUserAsync(RegisterAccountViewModel model)
        {
            // Checked before any user manager is built. Whitespace-only passwords pass this test,
            // because only the e-mail is checked for whitespace.
            if (string.IsNullOrWhiteSpace(model.Email) || string.IsNullOrEmpty(model.Password))
            {
                throw new ArgumentException("E-mail and password are required.");
            }

            if (model.Password != model.ConfirmPassword)
            {
                throw new ArgumentException("The password and its confirmation do not match.");
            }

            using (var userManager = CreateUserManager())
            {
                // The role is checked before the duplicate address, so a non-administrator naming
                // Administrator is refused even for an address already taken.
                ThrowIfRoleNotAllowed(userManager, model.Role);
                if (await userManager.FindByEmailAsync(model.Email) != null)
                {
                    throw new ArgumentException($"An account for {model.Email} exists already.");
                }

                // CompanyId comes from the caller, so a new account always joins the caller's
                // company. EmailConfirmed is left at its default.
                var user = new ApplicationUser
                {
                    UserName = model.Email,
                    Email = model.Email,
                    AccountStatus = AccountStatus.Active,
                    IsActive = true,
                    ShouldConfirmEmail = model.ShouldConfirmEmail,
                    ShouldPasswordExpire = model.ShouldPasswordExpire,
                    ShouldAcceptLegalConsent = model.ShouldAcceptLegalConsent,
                    LastPasswordUpdateDate = DateTime.Now,
                    CompanyId = _currentUserDataService.CompanyId.Value
                };
                await userManager.CreateAsync(user, model.Password);
                if (!string.IsNullOrEmpty(model.Role))
                {
                    await userManager.AddToRoleAsync(user.Id, model.Role);
                }

                if (user.ShouldConfirmEmail)
                {
                    var code = await userManager.GenerateEmailConfirmationTokenAsync(user.Id);
                    // The link opens confirm-email on the web client, and ConfirmEmailAsync takes
                    // back the userId and code carried in it.
                    SendMail(user.Email, "Confirm your e-mail",
                        $"Confirm the e-mail of your account: {ClientLink("confirm-email", ("userId", user.Id), ("code", code))}");
                }
            }
        }

        public async Task UpdateUserAsync(UpdateAccountViewModel model)
        {
            using (var userManager = CreateUserManager())
            {
                var user = await FindCompanyUserAsync(userManager, model.Id);
                // There are two administrator checks: one for the role being given and one for an
                // account that already holds Administrator. So a non-administrator can neither
                // grant that role nor change an administrator.
                ThrowIfRoleNotAllowed(userManager, model.Role);
                // Read once before any change and used for both the removals and the add below.
                var roles = userManager.GetRoles(user.Id);
                if (roles.Contains(AdministratorRole))
                {
                    ThrowIfNotAdministrator();
                }

                await SetEmailAsync(userManager, user, model.Email);
                user.ShouldConfirmEmail = model.ShouldConfirmEmail;
                user.ShouldPasswordExpire = model.ShouldPasswordExpire;
                user.ShouldAcceptLegalConsent = model.ShouldAcceptLegalConsent;
                await userManager.UpdateAsync(user);
                // Every role other than model.Role is removed, so an empty or null role strips all
                // roles. Example: with roles A and B and model.Role B, A is removed and nothing is
                // added.
                foreach (var role in roles.Where(role => role != model.Role))
                {
                    await userManager.RemoveFromRoleAsync(user.Id, role);
                }

                if (!string.IsNullOrEmpty(model.Role) && !roles.Contains(model.Role))
                {
                    await userManager.AddToRoleAsync(user.Id, model.Role);
                }
            }
        }

        public async Task<object> ChangeStatus(ChangeAccountStatusViewModel model)
        {
            using (var userManager = CreateUserManager())
            {
                var user = await FindCompanyUserAsync(userManager, model.UserId);
                // The caller's own account is refused.
                ThrowIfCaller(user.Id);
                // Any status in the model is stored as it is; ForgotPasswordAsync treats Disabled
                // as blocking.
                user.AccountStatus = model.AccountStatus;
                await userManager.UpdateAsync(user);
                return ToDisplayModel(userManager, user);
            }
        }

        /// <summary>
        /// Marks the account deleted (inactive): its sign-ins and tokens are refused from then on.
        /// </summary>
        public async Task DeleteAccountAsync(string id)
        {
            using (var userManager = CreateUserManager())
            {
                var user = await FindCompanyUserAsync(userManager, id);
                ThrowIfCaller(user.Id);
                // The caller's own account is already refused above; another administrator's
                // account needs the caller to be an administrator.
                if (userManager.GetRoles(user.Id).Contains(AdministratorRole))
                {
                    ThrowIfNotAdministrator();
                }

                // The row stays, but FindCompanyUserAsync then reports the account as not found,
                // so it can be neither updated nor deleted again.
                user.IsActive = false;
                await userManager.UpdateAsync(user);
            }
        }

        public Task<IEnumerable<ApplicationRole>> GetAllRoles()
        {
            using (var connection = DbConnectionFactory.Open())
            {
                // Runs synchronously and wraps the list in a finished task, so
                // ThrowIfRoleNotAllowed can read Result without waiting.
                return Task.FromResult<IEnumerable<ApplicationRole>>(connection.Query<ApplicationRole>("SELECT Id, Name FROM AspNetRoles ORDER BY Id").ToList());
            }
        }

        private static UserManager<ApplicationUser> CreateUserManager()
        {
            return new UserManager<ApplicationUser>(new UserStore<ApplicationUser>(new ApplicationDbContext()))
            {
                // Every manager gets a provider with the same fixed application and purpose names,
                // which lets a token made by one manager verify in another. DPAPI keys are local
                // to the machine, so a token issued on one server may not verify on another.
                UserTokenProvider = new DataProtectorTokenProvider<ApplicationUser>(new DpapiDataProtectionProvider("Zenlelin").Create("ASP.NET Identity"))
            };
        }

        private static string TwoFactorKey(ApplicationUser user)
        {
            // The user's id followed by the setting, for example id abc and sub-key xyz give
            // abcxyz. Changing the setting breaks every existing pairing.
            return user.Id + ConfigurationManager.AppSettings["TwoFactorAuthSubKey"];
        }

        private static object ToDisplayModel(UserManager<ApplicationUser> userManager, ApplicationUser user)
        {
            // Fields are copied one by one, so the password hash and security stamp never leave
            // this method. Roles cost one query per call.
            return new
            {
                user.Id,
                user.Email,
                user.UserName,
                Roles = userManager.GetRoles(user.Id),
                user.AccountStatus,
                user.IsActive,
                user.EmailConfirmed,
                user.TwoFactorEnabled,
                user.ShouldConfirmEmail,
                user.ShouldPasswordExpire,
                user.ShouldAcceptLegalConsent,
                user.IsLegalConsentAccepted,
                user.LastPasswordUpdateDate,
                user.LastLoginDate,
                user.CompanyId
            };
        }

        private static void ThrowIfFailed(IdentityResult result)
        {
            if (!result.Succeeded)
            {
                // Joins Identity's messages with spaces into one exception; a single error gives
                // its own text.
                throw new ArgumentException(string.Join(" ", result.Errors));
            }
        }

        private static async Task ChangePasswordAsync(UserManager<ApplicationUser> userManager, ApplicationUser user, string oldPassword, string newPassword)
        {
            // An empty new password is refused here; any other rules are left to the user manager.
            if (string.IsNullOrEmpty(newPassword))
            {
                throw new ArgumentException("The new password is empty.");
            }

            // A missing old password is passed as empty and fails Identity's check instead of
            // reaching it as null.
            ThrowIfFailed(await userManager.ChangePasswordAsync(user.Id, oldPassword ?? "", newPassword));
            // Runs only after Identity accepted the change, because ThrowIfFailed throws
            // otherwise.
            await MarkPasswordUpdatedAsync(userManager, user.Id);
        }

        /// <summary>
        /// Restarts the password's expiry; tokens issued before now no longer sign in (UserDapperService).
        /// </summary>
        private static async Task MarkPasswordUpdatedAsync(UserManager<ApplicationUser> userManager, string userId)
        {
            // Loads the user again by id from the same manager before stamping the date.
            var user = await userManager.FindByIdAsync(userId);
            user.LastPasswordUpdateDate = DateTime.Now;
            await userManager.UpdateAsync(user);
        }

        private static async Task SetEmailAsync(UserManager<ApplicationUser> userManager, ApplicationUser user, string email)
        {
            if (string.IsNullOrWhiteSpace(email) || string.Equals(email, user.Email, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // If another account already has the address, the change fails before any field is
            // set.
            if (await userManager.FindByEmailAsync(email) != null)
            {
                throw new ArgumentException($"An account for {email} exists already.");
            }

            user.Email = email;
            user.UserName = email;
            // The new address stays unconfirmed until ConfirmEmailAsync; no confirmation mail is
            // sent from here.
            user.EmailConfirmed = false;
        }

        private async Task<ApplicationUser> FindCallerAsync(UserManager<ApplicationUser> userManager)
        {
            // There are two different errors: no caller id means the sign-in has lapsed, while an
            // id with no account means the account changed or is gone.
            var userId = _currentUserDataService.UserId.Value ?? throw new UnauthorizedAccessException(ExceptionMessagesWebConstants.AuthenticationExpired);
            return await userManager.FindByIdAsync(userId) ?? throw new UnauthorizedAccessException(ExceptionMessagesWebConstants.AccountChanged);
        }

        private async Task<List<ApplicationUser>> GetCompanyUsersAsync(UserManager<ApplicationUser> userManager)
        {
            var users = new List<ApplicationUser>();
            // A null filter asks for every id of the company; each user is then loaded through
            // Identity one at a time.
            foreach (var userId in await _unitOfWork.UserRepository.GetUserIdsByCompanyAsync(_currentUserDataService.CompanyId.Value, null))
            {
                users.Add(await userManager.FindByIdAsync(userId));
            }

            return users;
        }

        private async Task<ApplicationUser> FindCompanyUserAsync(UserManager<ApplicationUser> userManager, string userId)
        {
            var user = await userManager.FindByIdAsync(userId ?? "");
            // Deleted accounts and those of other companies give the same not-found as an unknown
            // id, so the caller cannot tell them apart.
            if (user == null || !user.IsActive || user.CompanyId != _currentUserDataService.CompanyId.Value)
            {
                throw new RecordNotFoundException("User not found.");
            }

            return user;
        }

        private bool IsCallerAdministrator()
        {
            // Builds its own manager, separate from the one the calling method holds, so every
            // guard call opens another context.
            using (var userManager = CreateUserManager())
            {
                var userId = _currentUserDataService.UserId.Value;
                // No caller id counts as not an administrator.
                return userId != null && userManager.GetRoles(userId).Contains(AdministratorRole);
            }
        }

        private void ThrowIfNotAdministrator()
        {
            if (!IsCallerAdministrator())
            {
                throw new AccessForbiddenException(ExceptionMessagesWebConstants.YouHaveNotPermissionToPerformAction);
            }
        }

        private void ThrowIfRoleNotAllowed(UserManager<ApplicationUser> userManager, string role)
        {
            // Administrator is checked against the caller's role. Any other non-empty name must
            // exist in AspNetRoles, matched exactly, and an empty or null role passes.
            if (role == AdministratorRole)
            {
                ThrowIfNotAdministrator();
            }
            else if (!string.IsNullOrEmpty(role) && !GetAllRoles().Result.Any(r => r.Name == role))
            {
                throw new ArgumentException($"There is no role {role}.");
            }
        }

        private void ThrowIfCaller(string userId)
        {
            // Compared by exact id string.
            if (userId == _currentUserDataService.UserId.Value)
            {
                throw new ArgumentException("An account cannot change its own status or delete itself.");
            }
        }

        /// <summary>
        /// The given user, or the caller when none is given; another user's only for an administrator.
        /// </summary>
        private string ThrowIfNotCallerOrAdministrator(string userId)
        {
            var callerId = _currentUserDataService.UserId.Value;
            // An empty id and the caller's own id both resolve to the caller, so
            // AddUserApiTokenAsync("x", null) stores the token for the caller.
            if (string.IsNullOrEmpty(userId) || userId == callerId)
            {
                return callerId;
            }

            ThrowIfNotAdministrator();
            return userId;
        }

        private UserApiToken FindOwnApiToken(int apiTokenId)
        {
            // Only the guard's throw matters; its return value is discarded.
            var apiToken = _unitOfWork.UserRepository.GetUserApiTokenById(apiTokenId) ?? throw new RecordNotFoundException("API token not found.");
            ThrowIfNotCallerOrAdministrator(apiToken.UserId);
            return apiToken;
        }

        private static string ClientLink(string page, params (string Name, string Value)[] query)
        {
            return $"{ConfigurationManager.AppSettings["angularClientHost"]?.TrimEnd('/')}/{page}?" +
                   string.Join("&", query.Select(q => q.Name + "=" + Uri.EscapeDataString(q.Value)));
        }

        private static void SendMail(string to, string subject, string body)
        {
            // With no arguments, SmtpClient takes its host, port and sender from Web.config's
            // mailSettings. The message sets no From, so the sender comes from that setting, and a
            // failed Send propagates to the calling method.
            using (var smtpClient = new SmtpClient())
            using (var message = new MailMessage { Subject = subject, Body = body })
            {
                message.To.Add(to);
                smtpClient.Send(message);
            }
        }
    }
}
