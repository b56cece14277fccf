using System;

namespace AldeLix.DraroLio.Util.Exceptions
{
    public class ConnectionFailureException : Exception
    {
        public ConnectionFailureException(string message) : base(message)
        {
        }

        public ConnectionFailureException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
