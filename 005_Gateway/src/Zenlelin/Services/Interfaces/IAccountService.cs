/*
 * Declares the account operations as a contract. Most take one view model and return a bare Task,
 * and results meant for display are typed only as object. Only tokens, legal consent and roles
 * come back as entity types.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Zenlelin.Domain.Core.Entities;
using Zenlelin.Domain.Core.ViewModels.AccountViewModels;
using Zenlelin.Domain.Core.ViewModels.AccountViewModels.UserModels;
using Zenlelin.Web.Data;

namespace Zenlelin.Services.Interfaces
{
    /// <summary>
    /// Accounts: two-factor sign-in, e-mail confirmation, passwords, profiles, API tokens, legal consent, roles.
    /// </summary>
    public interface IAccountService
    {
        Task SetTwoFactorEnabledAsync(SetTwoFactorViewModel setTwoFactor);

        Task<bool> IsTwoFactorEnabledForUserAsync(UserCredentialsViewModel userCredentials);

        Task<object> GenerateTwoFactorAuthenticationCodesAsync(string email);

        Task<bool> ValidateTwoFactorAuthenticationCodeAsync(ValidateTwoFactorAuthViewModel model);

        Task ConfirmEmailAsync(ConfirmEmailViewModel model);

        /// <summary>
        /// The three flags are independent, so a caller can pick any combination of related data to
        /// include.
        /// </summary>
        Task<object> GetUserDisplayModelByIdAsync(string userId, bool includeMachines, bool includeMonitors, bool includeCategories);

        Task<object> GetUserPersonalDataViewModelsFilteredByEmail(string emailFilter);

        Task<object> GetUsersByCategoryManagerAsync();

        Task<object> UpdateProfileAsync(UpdateProfileViewModel model);

        /// <summary>
        /// Returns Task despite lacking the Async suffix, as do ChangeExpiredPassword, ChangeStatus
        /// and GetAllRoles, so all of them must be awaited.
        /// </summary>
        Task ChangePassword(ChangePasswordViewModel model);

        Task ChangeExpiredPassword(ChangeExpiredPasswordViewModel model);

        Task ForgotPasswordAsync(ForgotPasswordViewModel model);

        Task ResetPasswordAsync(ResetPasswordViewModel model);

        Task<object> GetCalendarTypeAsync();

        Task<UserApiToken> GetApiTokenByIdAsync(int apiTokenId);

        Task<IEnumerable<UserApiToken>> GetUserApiTokensAsync(string userId);

        /// <summary>
        /// Returns a string, whereas stored tokens are read back as UserApiToken entities.
        /// </summary>
        Task<string> AddUserApiTokenAsync(string apiTokenName, string userId);

        Task RevokeUserApiTokenAsync(int apiTokenId);

        /// <summary>
        /// Takes no user argument, unlike the token methods, which name the user explicitly.
        /// </summary>
        Task AcceptLegalConsentAsync();

        Task<LegalConsent> GetLegalConsentAsync();

        Task AddLegalConsentAsync(LegalConsent legalConsent);

        Task RegisterUserAsync(RegisterAccountViewModel model);

        Task UpdateUserAsync(UpdateAccountViewModel model);

        Task<object> ChangeStatus(ChangeAccountStatusViewModel model);

        Task DeleteAccountAsync(string id);

        /// <summary>
        /// Takes no company argument.
        /// </summary>
        Task<object> GetUserDisplayModelsByCompanyAsync();

        Task<IEnumerable<ApplicationRole>> GetAllRoles();
    }
}
