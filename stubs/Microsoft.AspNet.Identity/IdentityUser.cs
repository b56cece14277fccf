// Stand-in for Microsoft.AspNet.Identity.EntityFramework's IdentityUser (not served here): a row of AspNetUsers,
// one column per property.
using System;

namespace Microsoft.AspNet.Identity.EntityFramework
{
    public class IdentityUser
    {
        public IdentityUser()
        {
            Id = Guid.NewGuid().ToString();
        }

        public virtual string Id { get; set; }

        public virtual string UserName { get; set; }

        public virtual string Email { get; set; }

        public virtual bool EmailConfirmed { get; set; }

        public virtual string PasswordHash { get; set; }

        public virtual bool TwoFactorEnabled { get; set; }
    }
}
