/*
 * Declares a plain exception type with an optional message and no added state.
 */
using System;

namespace Serialization
{
    public class FailedException : Exception
    {
        public FailedException()
        {
        }

        public FailedException(string message)
            : base(message)
        {
        }
    }
}
