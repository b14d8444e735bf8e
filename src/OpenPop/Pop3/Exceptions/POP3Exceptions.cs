using System;

namespace OpenPop.Pop3.Exceptions
{
    /// <summary>
    /// Base exception for indicating something went wrong with the POP3 client.
    /// </summary>
    public abstract class PopClientException : Exception
    {
        /// <summary>Initializes a new instance of the PopClientException class.</summary>
        /// <param name="message">Exception message</param>
        /// <param name="innerException">Inner exception causing this exception</param>
        protected PopClientException(string message, Exception innerException)
            : base(message, innerException)
        {
            // Both constructors reject a null message, so every client exception derived from this
            // class carries message text.
            if (message == null)
                throw new ArgumentNullException("message");
            // This overload also requires a cause; code with no inner exception to pass uses the
            // message-only constructor.
            if(innerException == null)
                throw new ArgumentNullException("innerException");
        }

        /// <summary>Initializes a new instance of the PopClientException class.</summary>
        /// <param name="message">Exception message</param>
        protected PopClientException(string message)
            : base(message)
        {
            // Same null check as the two-argument constructor, so a null message fails here too.
            if (message == null)
                throw new ArgumentNullException("message");
        }
    }

    /// <summary>
    /// Exception signalling that the hostname could not be resolved.
    /// </summary>
    public class PopServerNotFoundException : PopClientException
    {
        /// <summary>
        /// Create a new <see cref="OpenPop.Pop3.Exceptions.PopServerNotFoundException"/>.
        /// </summary>
        /// <param name="message">The message of the exception.</param>
        /// <param name="innerException">The inner exception that was caught.</param>
        public PopServerNotFoundException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
