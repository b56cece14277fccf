// Stand-in for Microsoft.AspNet.Identity.Core's IdentityResult (not served here): the outcome of a user-store write.
using System.Collections.Generic;

namespace Microsoft.AspNet.Identity
{
    public class IdentityResult
    {
        public IdentityResult(params string[] errors)
        {
            Errors = errors ?? new string[0];
            Succeeded = Errors.Count == 0;
        }

        public static IdentityResult Success { get; } = new IdentityResult();

        public bool Succeeded { get; }

        public IList<string> Errors { get; }
    }
}
