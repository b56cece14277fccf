using System;

namespace AldeLix.DraroLio.Util.Exceptions
{
    public class UnauthorizedResponseException : Exception
    {
        public UnauthorizedResponseException(string message) : base(message)
        {
        }

        public UnauthorizedResponseException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
