// Stand-in for Microsoft.AspNet.Identity.Core's IdentityExtensions (not served here): claim look-ups on an identity.
using System;
using System.Security.Claims;

namespace Microsoft.AspNet.Identity
{
    public static class IdentityExtensions
    {
        public static string FindFirstValue(this ClaimsIdentity identity, string claimType)
        {
            if (identity == null)
            {
                throw new ArgumentNullException(nameof(identity));
            }

            return identity.FindFirst(claimType)?.Value;
        }
    }
}
