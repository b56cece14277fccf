// Stand-in for Microsoft.AspNet.Identity.Core's UserManager (not served here): finds users, checks their passwords
// with the Identity v2 hasher and reads their roles through the user store.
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

        public virtual async Task<IdentityResult> CreateAsync(TUser user, string password)
        {
            user.PasswordHash = PasswordHasher.HashPassword(password);
            await Store.CreateAsync(user);
            return IdentityResult.Success;
        }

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

        public void Dispose()
        {
            Store.Dispose();
        }
    }
}
