// Stand-in for the Seagull.Repository exceptions (outside code, not available).
using System;

namespace Seagull.Repository.Exceptions
{
    public class RepositoryException : Exception
    {
        public RepositoryException(string message) : base(message) { }
        public RepositoryException(string message, Exception innerException) : base(message, innerException) { }
    }

    public class RepositoryFileNotFoundException : RepositoryException
    {
        public RepositoryFileNotFoundException(string message) : base(message) { }
    }
}
