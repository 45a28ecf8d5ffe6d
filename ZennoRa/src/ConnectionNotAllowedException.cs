/*
 * Declares an exception type with no state of its own; each constructor forwards to the matching
 * Exception constructor.
 */
using System;

namespace ZennoRa
{
    public class ConnectionNotAllowedException : Exception
    {
        public ConnectionNotAllowedException()
        {
        }

        public ConnectionNotAllowedException(string message) : base(message)
        {
        }

        /// <summary>
        /// Keeps the wrapped cause available through InnerException.
        /// </summary>
        public ConnectionNotAllowedException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
