using System;

namespace Seagull.Integrations.Actions
{
    /// <summary>
    /// Specialized exception type that is raised by the StopIntegrationMessageAction
    /// during message evaluation.
    /// </summary>
    public class StopActionException : Exception
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="message">Message/reason for the exception.</param>
        public StopActionException( string message ) : base( message ) { }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="format">A format string.  See string.Format.</param>
        /// <param name="args">Arguments applied to the format string.</param>
        public StopActionException( string format, params object[] args )
            : base( string.Format( format, args ) )
        { }

        /// <summary>
        /// Checks the given exception's InnerException chain for a StopActionException
        /// and returns the first one in the chain if it exists, null otherwise.
        /// </summary>
        /// <param name="ex">Exception to check.</param>
        /// <returns>The first StopActionException in the given exception's InnerException
        /// chain if it exists; null otherwise.</returns>
        public static StopActionException GetStopActionException( Exception ex )
        {
            // Only inner exceptions are examined, so ex itself is never returned even when it is a
            // StopActionException. The loop descends through any number of nested
            // AggregateExceptions, following each one's first inner exception.
            Exception result = ex;
            // skip over nested aggregate exceptions
            while( result.InnerException is AggregateException )
            {
                result = result.InnerException;
            }

            // Any other wrapper type between ex and the StopActionException ends the search and
            // gives null.
            return result.InnerException as StopActionException;
        }
    }
}
