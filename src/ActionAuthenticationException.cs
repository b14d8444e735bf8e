/*
 * An exception that carries either a plain message or one built with String.Format from a format
 * string and arguments.
 */
using System;

namespace Seagull.Integrations
{
    public class ActionAuthenticationException : Exception
    {
        public ActionAuthenticationException(string message) : base(message) { }
        public ActionAuthenticationException(string format, params object[] args) : base(String.Format(format, args)) { }
    }
}
