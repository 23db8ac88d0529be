/*
 * Declares an exception type that carries an optional message and adds no other state.
 */
using System;

namespace Serialization
{
    public class AlreadySavingException : Exception
    {
        public AlreadySavingException()
        {
        }

        public AlreadySavingException(string message)
            : base(message)
        {
        }
    }
}
