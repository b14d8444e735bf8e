using System;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Seagull.Framework.Extensions;
using Seagull.Integrations.Actions;
using Seagull.Integrations.Integrations;
using Xunit;

namespace Seagull.Integrations.Tests
{
    public class WebTests
    {
        /// <summary>
        /// Covers every member kind, so Call finds public, non-public and static methods alike.
        /// </summary>
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Static steps are called with web null. The inner exception is rethrown, so Serve's catch
        /// and the asserts see the step's own error.
        /// </summary>
        static object Call(WebRequestIntegration web, string name, params object[] args)
        {
            try { return typeof(WebRequestIntegration).GetMethod(name, Any).Invoke(web, args); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }

        static WebRequestIntegration Web(params IntegrationAction[] actions)
        {
            // Service name Orders gives the /Integration/Orders/Execute/ prefix that the request
            // paths in these tests use.
            var web = new WebRequestIntegration { ServiceName = "Orders" };
            foreach (var action in actions) web.Actions.Actions.Add(action);
            return web;
        }

        static SetOneVariableAction Set(string name, string value) => new SetOneVariableAction { VariableName = name, VariableValue = value };

        // Serves one request on a free port on 127.0.0.1 with the steps RequestHandler takes past its
        // KeepRunning check (the licence stand-in refuses there), the private ones by reflection.
        static (HttpResponseMessage Reply, string Body, long Ms) Serve(WebRequestIntegration web, string pathAndQuery, string post = null, string user = null)
        {
            // Binds port 0 to find a free port and releases it before HttpListener takes it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string prefix = WebRequestIntegration.GetUrlPathPrefix(web.ServiceName);
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}{prefix}");
            // The Basic scheme is set only when the integration uses it, so that context.User
            // carries the name and password below.
            listener.AuthenticationSchemes = web.Authentication == WebRequestAuthenticationType.Basic ? AuthenticationSchemes.Basic : AuthenticationSchemes.Anonymous;
            listener.Start();
            try
            {
                var message = new HttpRequestMessage(post == null ? HttpMethod.Get : HttpMethod.Post, $"http://127.0.0.1:{port}{pathAndQuery}");
                if (post != null) message.Content = new StringContent(post, Encoding.UTF8);
                if (user != null) message.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(user)));
                // The request is sent before GetContext so the listener has something to accept.
                // The reply task completes only after Response.Close.
                var reply = new HttpClient().SendAsync(message);
                var context = listener.GetContext();
                // Timing starts once the request has arrived, so Ms covers only the server-side
                // handling.
                var watch = Stopwatch.StartNew();

                // The state object is created by type name with the context and integration as
                // constructor arguments.
                var state = Activator.CreateInstance(typeof(WebRequestIntegration).Assembly.GetType("Seagull.Integrations.Integrations.WebRequestIntegrationState"), new ActionContext(), web);
                state.GetType().GetField("ServiceName").SetValue(state, web.ServiceName);
                bool authenticated = true;
                IntegrationActionResponse response = null;
                // Invoke writes out and ref parameters back into args. After RunActionGroup,
                // args[2] holds what it returned there, and the header and response-string steps
                // reuse it.
                object[] args = { state, context, null, null };
                try
                {
                    if (web.Authentication == WebRequestAuthenticationType.Basic)
                    {
                        var identity = (HttpListenerBasicIdentity)context.User.Identity;
                        // A return of 0 from LogonUser counts as a successful logon; anything else
                        // leaves authenticated false.
                        authenticated = new Impersonation().LogonUser(null, identity.Name, identity.Password, LogonType.Interactive) == 0;
                    }
                    // Any failed check leaves response null. That becomes 401 when the logon
                    // failed and 404 otherwise, as for the extra /more path.
                    if (authenticated && (bool)Call(null, "IsValidHttpMethod", context.Request) && (bool)Call(null, "IsValidHttpRequest", context.Request, prefix))
                    {
                        response = (IntegrationActionResponse)Call(web, "RunActionGroup", args);
                        Call(null, "SetHttpResponseHeaders", context.Response, web.ResponseHeaders, args[2]);
                    }
                }
                catch (Exception ex)
                {
                    // An exception from any step becomes a faulted response carrying the flattened
                    // message, so the client still gets a body saying Faulted.
                    response = new IntegrationActionResponse() { ActionStatus = IntegrationActionStatus.Faulted, WaitStatus = WaitStatus.Faulted };
                    response.Messages.Add(new ActionMessage() { Level = ActionMessageLevel.Error, Text = ex.FlattenMessage() });
                }
                if (response == null)
                {
                    context.Response.StatusCode = (int)(authenticated ? HttpStatusCode.NotFound : HttpStatusCode.Unauthorized);
                }
                else
                {
                    // The format's user string is the content type: text/plain, application/json
                    // or text/xml in these tests.
                    context.Response.ContentType = web.ResponseFormat.ToUserString();
                    var asMessage = typeof(WebRequestIntegration).GetField("_actionResponseAsActionSummaryMessage", Any).GetValue(web);
                    var bytes = Encoding.UTF8.GetBytes((string)Call(null, "ToResponseString", response, web.ResponseFormat, web.ResponseData, args[2], asMessage));
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                }
                context.Response.Close();
                long ms = watch.ElapsedMilliseconds;
                // reply.Result waits until the client has the whole reply, which the Close above
                // allows.
                return (reply.Result, reply.Result.Content.ReadAsStringAsync().Result, ms);
            }
            finally
            {
                listener.Close();
            }
        }

        [Fact]
        public void Get_RunsTheActionsWithTheQueryVariables_AndRepliesResponseData()
        {
            // Query values become variables: name=Ann fills %name%, and a repeated key joins its
            // values with a comma, giving "Ann,Bo".
            var web = Web(Set("Response", "Hello %name%"));
            web.ResponseFormat = ResponseFormat.PlainText;
            var r = Serve(web, "/Integration/Orders/Execute?name=Ann&id=7");
            Assert.Equal(HttpStatusCode.OK, r.Reply.StatusCode);
            Assert.Equal("text/plain", r.Reply.Content.Headers.ContentType.MediaType);
            Assert.Equal("Hello Ann", r.Body);
            Assert.Equal("Hello Ann,Bo", Serve(web, "/Integration/Orders/Execute?name=Ann&name=Bo").Body);
        }

        [Theory]
        [InlineData(ContentDataType.XmlVariables, "<Variables><Variable Name=\"name\">Ann</Variable></Variables>")]
        [InlineData(ContentDataType.JsonVariables, "{\"name\":\"Ann\"}")]
        public void Post_RunsTheActionsWithTheBodyVariables(ContentDataType type, string body)
        {
            var web = Web(Set("Response", "Hello %name%"));
            // The content data type decides how the posted body is parsed into variables.
            web.ContentData.ContentDataType = type;
            Assert.Equal("Hello Ann", Serve(web, "/Integration/Orders/Execute", body).Body);
        }

        [Fact]
        public void ResponseFormat_ResponseAction_AndResponseHeaders_ShapeTheReply()
        {
            var web = Web(Set("Response", "ok"));
            web.ResponseFormat = ResponseFormat.Json;
            web.ResponseHeaders["X-Empty"] = "";
            web.ResponseHeaders["X-Order"] = "%name%";
            web.ResponseAction = new ActionGroup() { Name = "Reply step" };
            web.ResponseAction.Actions.Add(Set("x", "y"));
            // The empty header is rewritten as a self-closing element before loading, to check it
            // comes back as an empty string.
            web = IntegrationAction.FromXML<WebRequestIntegration>(web.ToXML().Replace("<Field Name=\"X-Empty\"></Field>", "<Field Name=\"X-Empty\" />"));
            Assert.Equal("", web.ResponseHeaders["X-Empty"]);
            Call(web, "RunReturningActionResponse");
            var r = Serve(web, "/Integration/Orders/Execute?name=Ann");
            Assert.Equal("application/json", r.Reply.Content.Headers.ContentType.MediaType);
            // %name% in a header value is expanded from the request's query variables.
            Assert.Equal("Ann", string.Join("", r.Reply.Headers.GetValues("X-Order")));
            // The licence stand-in refuses the response action's validation, so its run faults the reply.
            Assert.Contains("\"Status\":\"Faulted\"", r.Body);
            Assert.Contains("Reply step", r.Body);
        }

        [Theory]
        [InlineData(ResponseFormat.Xml, "text/xml", "<Status>RanToCompletion</Status>")]
        [InlineData(ResponseFormat.Json, "application/json", "\"Status\":\"RanToCompletion\"")]
        public void ActionSummary_IsReturnedAsXmlOrJson(ResponseFormat format, string mediaType, string status)
        {
            // The delay's summary message "waited 1 milliseconds" must appear in the XML or JSON
            // body.
            var web = Web(new DelayAction() { Name = "Pause", DelayMilliseconds = 1 });
            web.ResponseFormat = format;
            Call(web, "RunReturningActionResponse");
            var r = Serve(web, "/Integration/Orders/Execute");
            Assert.Equal(mediaType, r.Reply.Content.Headers.ContentType.MediaType);
            Assert.Contains(status, r.Body);
            Assert.Contains("waited 1 milliseconds", r.Body);
        }

        [Fact]
        public void WrongPath_Gets404_AndWrongBasicPassword_Gets401()
        {
            // Spaces and surrounding slashes are removed from the service name before it goes into
            // the prefix.
            Assert.Equal("/Integration/MyOrders/Execute/", WebRequestIntegration.GetUrlPathPrefix(" /My Orders/ "));
            var web = Web(Set("Response", "ok"));
            Assert.Equal(HttpStatusCode.NotFound, Serve(web, "/Integration/Orders/Execute/more").Reply.StatusCode);
            web.Authentication = WebRequestAuthenticationType.Basic;
            Assert.Equal(HttpStatusCode.Unauthorized, Serve(web, "/Integration/Orders/Execute", user: "nobody:wrong").Reply.StatusCode);
        }

        [Fact]
        public void WithoutResponseWaitForCompletion_TheReplyComesAtOnce()
        {
            var web = Web(new DelayAction() { DelayMilliseconds = 5000 });
            // The 5 s delay is not awaited: the reply comes back in under 3 s with WaitStatus
            // None.
            web.ResponseWaitForCompletion = false;
            Call(web, "RunReturningActionResponse");
            var r = Serve(web, "/Integration/Orders/Execute");
            Assert.True(r.Ms < 3000, r.Ms + " ms");
            Assert.Contains("<WaitStatus>None</WaitStatus>", r.Body);
        }

        [Theory]
        [InlineData("/Integration/Orders/Execute?abc", null)]
        [InlineData("/Integration/Orders/Execute", "<Variables>")]
        public void MalformedQueryOrBody_GetsAFaultedReply(string pathAndQuery, string body)
        {
            var web = Web(Set("Response", "ok"));
            web.ContentData.ContentDataType = ContentDataType.XmlVariables;
            Call(web, "RunReturningActionResponse");
            // The query key without '=' and the unclosed XML body each make a step throw, so
            // Serve's catch builds the faulted reply.
            Assert.Contains("<Status>Faulted</Status>", Serve(web, pathAndQuery, body).Body);
        }
    }
}
