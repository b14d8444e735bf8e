/*
 * Holds five internal static strings, each equal to its own field name, naming counts for action
 * run time, executions, errors, errors since start and executing web requests.
 */
namespace Seagull.Integrations
{
    static class ActionSDKPerformanceCounters
    {
        internal static string ActionRunTime = "ActionRunTime";
        internal static string ActionExecutions = "ActionExecutions";
        internal static string ActionErrors = "ActionErrors";
        internal static string ActionErrorCountSinceStart = "ActionErrorCountSinceStart";
        internal static string ExecutingWebRequests = "ExecutingWebRequests";
    }
}
