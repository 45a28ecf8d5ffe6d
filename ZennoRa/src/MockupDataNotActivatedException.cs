/*
 * Declares an exception type whose constructors only forward an optional message and cause to
 * Exception.
 */
using System;

namespace ZennoRa
{
    public class MockupDataNotActivatedException : Exception
    {
        public MockupDataNotActivatedException() : base()
        { }
        public MockupDataNotActivatedException(string message) : base(message)
        { }
        /// <summary>
        /// Keeps the causing exception as InnerException.
        /// </summary>
        public MockupDataNotActivatedException(string message, Exception inner): base(message, inner)
        { }

    }
}
