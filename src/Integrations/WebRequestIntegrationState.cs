/*
 * Holds one web request integration's context, settings, service name, listener and count of
 * requests in progress, plus LockObj for guarding updates to these shared fields.
 */
using System.Net;

namespace Seagull.Integrations.Integrations
{
    internal class WebRequestIntegrationState
    {
        public ActionContext ActionContext;
        public WebRequestIntegration Properties;
        public string ServiceName;
        public HttpListener Listener;
        public int ExecutingRequestCount;

        public object LockObj = new object();

        public WebRequestIntegrationState(ActionContext actionContext, WebRequestIntegration properties)
        {
            this.ActionContext = actionContext;
            this.Properties = properties;

            this.ExecutingRequestCount = 0;
        }
    }
}
