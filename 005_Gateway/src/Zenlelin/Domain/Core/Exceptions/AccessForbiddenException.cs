using System;

namespace Zenlelin.Domain.Core.Exceptions
{
    /// <summary>
    /// The caller is signed in but lacks the role the action needs.
    /// </summary>
    public class AccessForbiddenException : Exception
    {
        public AccessForbiddenException(string message) : base(message)
        {
        }
    }
}
