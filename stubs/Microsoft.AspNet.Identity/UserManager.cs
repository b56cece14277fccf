// Stand-in for Microsoft.AspNet.Identity.Core's UserManager (not served here): finds users, checks their passwords
// with the Identity v2 hasher, changes and resets them, confirms e-mails with the token provider and reads and sets their
// roles through the user store.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNet.Identity.EntityFramework;

namespace Microsoft.AspNet.Identity
{
    public class UserManager<TUser> : IDisposable where TUser : IdentityUser
    {
        public UserManager(UserStore<TUser> store)
        {
            Store = store ?? throw new ArgumentNullException(nameof(store));
        }

        public PasswordHasher PasswordHasher { get; set; } = new PasswordHasher();

        protected UserStore<TUser> Store { get; }

        public IUserTokenProvider<TUser, string> UserTokenProvider { get; set; }

        public virtual async Task<TUser> FindAsync(string userName, string password)
        {
            var user = await Store.FindByNameAsync(userName);
            return user != null && PasswordHasher.VerifyHashedPassword(user.PasswordHash, password) == PasswordVerificationResult.Success
                ? user
                : null;
        }

        public virtual Task<TUser> FindByIdAsync(string userId) => Store.FindByIdAsync(userId);

        public virtual Task<TUser> FindByEmailAsync(string email) => Store.FindByEmailAsync(email);

        public virtual IList<string> GetRoles(string userId) => Store.GetRolesAsync(userId).GetAwaiter().GetResult();

        /// <summary>
        /// Runs no user or password validation and always reports success, unlike Identity's
        /// UserManager, which returns a failed result for a duplicate name or a password its
        /// validator rejects.
        /// </summary>
        public virtual async Task<IdentityResult> CreateAsync(TUser user, string password)
        {
            user.PasswordHash = PasswordHasher.HashPassword(password);
            await Store.CreateAsync(user);
            return IdentityResult.Success;
        }

        /// <summary>
        /// A user already in the role is not caught here, whereas Identity's UserManager returns a
        /// failed result in that case.
        /// </summary>
        public virtual async Task<IdentityResult> AddToRoleAsync(string userId, string role)
        {
            var user = await FindByIdAsync(userId) ?? throw new InvalidOperationException("UserId not found.");
            await Store.AddToRoleAsync(user, role);
            return IdentityResult.Success;
        }

        public virtual async Task<IdentityResult> UpdateAsync(TUser user)
        {
            await Store.UpdateAsync(user);
            return IdentityResult.Success;
        }

        public virtual async Task<IdentityResult> RemoveFromRoleAsync(string userId, string role)
        {
            var user = await FindByIdAsync(userId) ?? throw new InvalidOperationException("UserId not found.");
            await Store.RemoveFromRoleAsync(user, role);
            return IdentityResult.Success;
        }

        public virtual async Task<IdentityResult> ChangePasswordAsync(string userId, string currentPassword, string newPassword)
        {
            var user = await FindByIdAsync(userId) ?? throw new InvalidOperationException("UserId not found.");
            if (PasswordHasher.VerifyHashedPassword(user.PasswordHash, currentPassword) != PasswordVerificationResult.Success)
            {
                return new IdentityResult("Incorrect password.");
            }

            return await SetPasswordAsync(user, newPassword);
        }

        public virtual Task<string> GeneratePasswordResetTokenAsync(string userId) => GenerateUserTokenAsync("ResetPassword", userId);

        public virtual async Task<IdentityResult> ResetPasswordAsync(string userId, string token, string newPassword)
        {
            var user = await FindByIdAsync(userId) ?? throw new InvalidOperationException("UserId not found.");
            return await VerifyUserTokenAsync(user, "ResetPassword", token) ? await SetPasswordAsync(user, newPassword) : new IdentityResult("Invalid token.");
        }

        public virtual Task<string> GenerateEmailConfirmationTokenAsync(string userId) => GenerateUserTokenAsync("Confirmation", userId);

        public virtual async Task<IdentityResult> ConfirmEmailAsync(string userId, string token)
        {
            var user = await FindByIdAsync(userId) ?? throw new InvalidOperationException("UserId not found.");
            if (!await VerifyUserTokenAsync(user, "Confirmation", token))
            {
                return new IdentityResult("Invalid token.");
            }

            user.EmailConfirmed = true;
            return await UpdateAsync(user);
        }

        public void Dispose()
        {
            Store.Dispose();
        }

        private async Task<IdentityResult> SetPasswordAsync(TUser user, string newPassword)
        {
            // Unlike Identity, the new password is not validated and the security stamp is left
            // unchanged.
            user.PasswordHash = PasswordHasher.HashPassword(newPassword);
            return await UpdateAsync(user);
        }

        private async Task<string> GenerateUserTokenAsync(string purpose, string userId)
        {
            var user = await FindByIdAsync(userId) ?? throw new InvalidOperationException("UserId not found.");
            return await (UserTokenProvider ?? throw new NotSupportedException("No IUserTokenProvider is registered.")).GenerateAsync(purpose, this, user);
        }

        private Task<bool> VerifyUserTokenAsync(TUser user, string purpose, string token)
        {
            return (UserTokenProvider ?? throw new NotSupportedException("No IUserTokenProvider is registered.")).ValidateAsync(purpose, token, this, user);
        }
    }
}
