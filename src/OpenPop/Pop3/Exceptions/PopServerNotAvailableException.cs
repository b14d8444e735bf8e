using System;

namespace OpenPop.Pop3.Exceptions
{
    /// <summary>
    /// Thrown when the POP3 server cannot be reached.
    /// </summary>
    public class PopServerNotAvailableException : PopClientException
    {
        /// <summary>
        /// The underlying connection error is kept as the inner exception for callers.
        /// </summary>
        public PopServerNotAvailableException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
