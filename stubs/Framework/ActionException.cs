// Stand-in for the framework's action exception (Seagull.Framework.Exceptions). It is the
// library's own ActionException, so one catch serves both names.
namespace Seagull.Framework.Exceptions
{
    public class ActionException : Seagull.Integrations.ActionException
    {
        public ActionException(string message, params object[] args) : base(message, args)
        {
        }
    }
}
