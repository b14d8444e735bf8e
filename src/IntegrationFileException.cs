/*
 * Exception that logs its message to a shared static Log as soon as it is constructed; the
 * parameterless form logs nothing.
 */
using System;
using Seagull.Framework.Logging;

namespace Seagull.Integrations
{
    class IntegrationFileException : Exception
    {
        private static Log _log = new Log();

        public IntegrationFileException() { }

        public IntegrationFileException(string message) : base(message)
        {
            _log.Error(message);
        }

        public IntegrationFileException(string message, Exception innerException)
            : base(message, innerException)
        {
            _log.Error("{0}: {1}", message, innerException.Message);
        }
    }
}
