/*
 * An exception that carries only the caller's message and adds no other data.
 */
using System;

namespace Zenlelin.Domain.Core.Exceptions
{
    public class ContentRuntimeInterruptionExceptiion : Exception
    {
        public ContentRuntimeInterruptionExceptiion(string message)
            : base(message)
        {
        }
    }
}
