using System;

namespace Zenlelin.Domain.Core.Exceptions
{
    /// <summary>
    /// The record asked for does not exist.
    /// </summary>
    public class RecordNotFoundException : Exception
    {
        public RecordNotFoundException(string message) : base(message)
        {
        }
    }
}
