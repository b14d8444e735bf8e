namespace OpenPop.Pop3.Exceptions
{
    /// <summary>
    /// Raised when commands are used in in invalid way.
    /// It may also be used by POP3 sessions that does not support STARTLS
    /// </summary>
    public class InvalidUseException : PopClientException
    {
        /// <summary>
        /// Contructs the exception.
        /// </summary>
        /// <param name="message">Description why this exception was thrown</param>
        public InvalidUseException( string message ) : base( message ) { }
    }
}
