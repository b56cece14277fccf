using System;

namespace Zenlelin.Domain.Core.Exceptions
{
    /// <summary>
    /// The caller may not reach the machine or monitor asked for.
    /// </summary>
    public class AccessRestrictedException : Exception
    {
        public AccessRestrictedException(string message) : base(message)
        {
        }
    }
}
