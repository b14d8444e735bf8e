/*
 * Signals invalid action settings. The second constructor applies string.Format, so the format's
 * placeholders must match args.
 */
using System;

namespace Seagull.Integrations
{
    /// <summary>
    /// 不正確的整合流程。
    /// </summary>
    public class InvalidIntegrationActionException : Exception
    {
        public InvalidIntegrationActionException(string message) : base(message) { }

        public InvalidIntegrationActionException(string format, params object[] args)
            : base(string.Format(format, args))
        { }
    }
}
