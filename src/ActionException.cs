using System;

namespace Seagull.Integrations
{
    /// <summary>
    /// An action failed for a reason it reports itself.
    /// </summary>
    public class ActionException : Exception
    {
        public ActionException(string message, params object[] args)
            : base(args == null || args.Length == 0 ? message : string.Format(message, args))
        {
        }
    }
}
