// Stand-in for the framework's logging library (Seagull.Framework.Logging): writes each entry as
// one line on standard output, so a run shows what happened.
using System;
using System.Collections.Generic;

namespace Seagull.Framework.Logging
{
    public enum LogLevel
    {
        Trace,
        Debug,
        Info,
        Warning,
        Error,
        EventMessage
    }

    public enum MessageType
    {
        Integration,
        Action,
        WithinIntegration,
        WithinActionGroup
    }

    public class Log
    {
        private static readonly object _sync = new object();

        public void Error(string message, params object[] args) { Write(LogLevel.Error, null, message, args); }

        public void Warning(string message, params object[] args) { Write(LogLevel.Warning, null, message, args); }

        public void Trace(string message, params object[] args) { Write(LogLevel.Trace, null, message, args); }

        public void Write(LogLevel logLevel, Dictionary<string, object> fields, string message, params object[] args)
        {
            Write(logLevel, 0, fields, message, args);
        }

        public void Write(LogLevel logLevel, int messageNumber, Dictionary<string, object> fields, string message, params object[] args)
        {
            // Messages may hold braces of their own, so they are formatted only when arguments come.
            string text = message ?? string.Empty;
            if (args != null && args.Length > 0)
            {
                try { text = string.Format(text, args); }
                catch (FormatException) { }
            }

            object name = null;
            if (fields != null && !fields.TryGetValue("ActionName", out name))
                fields.TryGetValue("IntegrationName", out name);

            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss} [{1}] {2}{3}", DateTime.Now, logLevel,
                name == null ? string.Empty : name + ": ", text);
            lock (_sync)
                Console.Out.WriteLine(line);
        }
    }
}
