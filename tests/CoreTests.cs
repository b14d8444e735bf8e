/*
 * Runs the integration core under xUnit: action groups in sequence, loops, retries, parallel runs,
 * failure and cancellation, then variable substitution, content parsing, XML round trips,
 * logged-state replay, deployment plan loading and the licence check. CountingAction is the probe,
 * recording each run in a static dictionary keyed by name and writing variables that the tests
 * read back from a group's result. Runs is shared by every test, so each test names its actions
 * through Unique to keep their counts apart. RunGroup starts a group without validation, blocks in
 * Wait and returns the group's Result.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Serialization;
using Seagull.Integrations.Integrations;
using Xunit;

// Test classes run one after another: Mono's JIT has crashed the test host when they ran in parallel.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Seagull.Integrations.Tests
{
    /// <summary>
    /// An action that counts its runs under its name, stores the count in a variable of its
    /// name, substitutes its Text into Seen, fails its first FailTimes runs and can wait (cancellably) before it ends.
    /// </summary>
    [XmlRoot("CountingAction")]
    public class CountingAction : IntegrationAction
    {
        /// <summary>
        /// Keyed by action name and shared by all instances and tests; AddOrUpdate keeps increments
        /// from parallel children atomic.
        /// </summary>
        public static readonly ConcurrentDictionary<string, int> Runs = new ConcurrentDictionary<string, int>();

        /// <summary>
        /// Runs numbered 1 to FailTimes throw; FailTimes 1 fails the first run and passes every
        /// later one.
        /// </summary>
        [XmlAttribute]
        public int FailTimes { get; set; }

        /// <summary>
        /// Zero or less skips the wait entirely.
        /// </summary>
        [XmlAttribute]
        public int WaitMilliseconds { get; set; }

        /// <summary>Substituted into the variable Seen.</summary>
        [XmlAttribute]
        public string Text { get; set; }

        protected override ActionContext OnRun(ActionContext actionContext, IntegrationAction actionCopy)
        {
            // Every setting is read from actionCopy, cast to this type, not from this instance.
            var action = (CountingAction)actionCopy;
            // Run number for this name over all runs so far, starting at 1.
            int count = Runs.AddOrUpdate(action.Name, 1, (name, old) => old + 1);
            actionContext.Variables[action.Name] = count.ToString();
            // Appends the name to Trail's current value, which tests set to a string first so the
            // first append is not made onto a literal %Trail%.
            actionContext.Variables["Trail"] = actionContext.Variables.Substitute("%Trail%") + action.Name;
            actionContext.Variables["Seen"] = actionContext.Variables.Substitute(action.Text ?? "");
            if (action.WaitMilliseconds > 0)
            {
                // WaitOne returns early once the token is cancelled, and the next line turns that
                // into an OperationCanceledException; a wait that simply times out carries on.
                CancelToken.WaitHandle.WaitOne(action.WaitMilliseconds);
                CancelToken.ThrowIfCancellationRequested();
            }
            // The check comes after the wait, so a failing run still waits first.
            if (count <= action.FailTimes)
                throw new ActionException("Run {0} of {1} fails.", count, action.Name);
            return actionContext;
        }
    }

    public class CoreTests
    {
        /// <summary>
        /// The N format gives 32 hex digits with no dashes.
        /// </summary>
        private static string Unique(string name) => name + Guid.NewGuid().ToString("N");

        private static ActionContext RunGroup(ActionGroup group, ActionContext context = null)
        {
            context = context ?? new ActionContext();
            // Skips validation; the licence test shows a validated run can be refused.
            group.Run(context, validate: false);
            group.Wait();
            return group.Result;
        }

        [Fact]
        public void ActionTreeRunsInSequenceAndInParallelLoopsAndRetries()
        {
            string a = Unique("A"), b = Unique("B"), flaky = Unique("F"), broken = Unique("X");
            // Both loops run all four children in order.
            var sequence = new ActionGroup { LoopIterations = 2 };
            sequence.Add(new CountingAction { Name = a });
            sequence.Add(new CountingAction { Name = b });
            // Loop one: run 1 fails, the retry is run 2 and passes; loop two is run 3, so three
            // runs in all with one of the two retries used.
            sequence.Add(new CountingAction { Name = flaky, FailTimes = 1, FailureRetries = 2, RetryInterval = 0 });
            // Throws on every run, yet the expected trail holds its name in both loops, since
            // IgnoreErrors lets the group go on.
            sequence.Add(new CountingAction { Name = broken, FailTimes = 99, IgnoreErrors = true });

            var context = new ActionContext();
            context.Variables["Trail"] = "";
            var result = RunGroup(sequence, context);

            Assert.Equal(IntegrationActionStatus.RanToCompletion, sequence.Status);
            Assert.Equal(2, CountingAction.Runs[a]);
            Assert.Equal(3, CountingAction.Runs[flaky]);   // fails once, then passes in both loops
            // A failed attempt ran on a copy of the context, so it leaves no trail.
            Assert.Equal(a + b + flaky + broken + a + b + flaky + broken, (string)result.Variables["Trail"]);
            // Expects both loop iterations counted.
            Assert.Equal(2, ((ActionGroupResponse)sequence.Response).LoopIterationsCompleted);

            string p1 = Unique("P"), p2 = Unique("Q");
            // Two 300 ms waits run side by side rather than one after the other.
            var parallel = new ActionGroup { RunMethod = ActionGroupRunMethod.Parallel };
            parallel.Add(new CountingAction { Name = p1, WaitMilliseconds = 300 });
            parallel.Add(new CountingAction { Name = p2, WaitMilliseconds = 300 });
            result = RunGroup(parallel);
            // Each variable reads "1" because the names are fresh, and both children's writes are
            // expected in the group's result.
            Assert.Equal("1", (string)result.Variables[p1]);
            Assert.Equal("1", (string)result.Variables[p2]);
        }

        [Fact]
        public void FailingActionFailsItsGroupAndCancelEndsAWait()
        {
            // Messaging is on so the failure is also expected as an Error message.
            var group = new ActionGroup { MessagingEnabled = true };
            group.Add(new CountingAction { Name = Unique("X"), FailTimes = 1 });
            group.Run(new ActionContext(), validate: false);
            // Run 1 throws with no IgnoreErrors, so the group is expected to fault.
            Assert.Equal(WaitStatus.Faulted, group.Wait());
            // The thrown text is "Run 1 of <name> fails.".
            Assert.Contains("fails", group.Response.LastErrorMessage);
            Assert.Single(group.Response.Messages, m => m.Level == ActionMessageLevel.Error);

            var slow = new ActionGroup();
            slow.Add(new CountingAction { Name = Unique("S"), WaitMilliseconds = 30000 });
            slow.Run(new ActionContext(), validate: false);
            // Gives the action time to enter its 30 s wait before cancelling.
            Thread.Sleep(200);
            slow.Cancel();
            // Cancel wakes the wait, the action throws, and the group is expected to end as
            // Canceled well inside 10 s.
            Assert.Equal(WaitStatus.Canceled, slow.Wait(10000));
        }

        [Fact]
        public void VariablesSubstituteWithScopesAndRunTimeValues()
        {
            var variables = new VariableDictionary();
            variables["Name"] = "World";
            variables["GLOBAL:Shared"] = "everyone";
            // An unscoped %Shared% is expected to resolve to this LOCAL value, with GLOBAL:
            // reaching the other.
            variables["LOCAL:Shared"] = "me";
            // The SYSTEM: prefix reads process environment variables.
            Environment.SetEnvironmentVariable("SEAGULL_TEST_VAR", "env");

            // Unknown names are expected to stay in the text unchanged.
            Assert.Equal("Hello World, %Missing%", variables.Substitute("Hello %Name%, %Missing%"));
            Assert.Equal("me everyone env", variables.Substitute("%Shared% %GLOBAL:Shared% %SYSTEM:SEAGULL_TEST_VAR%"));
            Assert.Equal(DateTime.Now.Year.ToString(), variables.Substitute("%CurrentDateYear%"));
            Assert.Equal(Environment.MachineName, variables.Substitute("%ComputerName%"));
            // Run-time names such as CurrentDate and the SYSTEM scope are expected to refuse
            // writes.
            Assert.Throws<InvalidOperationException>(() => variables["CurrentDate"] = "x");
            Assert.Throws<InvalidOperationException>(() => variables["SYSTEM:PATH"] = "x");
        }

        [Theory]
        [InlineData(ContentDataType.Unstructured, false, "<a>1</a>", "EventData", "<a>1</a>")]
        [InlineData(ContentDataType.XmlVariables, false, "<Variables><Variable Name=\"Qty\">5</Variable></Variables>", "Qty", "5")]
        [InlineData(ContentDataType.JsonVariables, false, "{\"Qty\": 7, \"Item\": \"box\"}", "Qty", "7")]
        [InlineData(ContentDataType.XmlVariables, true,
            "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body><Variables><Variable Name=\"Qty\">9</Variable></Variables></soap:Body></soap:Envelope>", "Qty", "9")]
        public void ContentDataParsesEventContentIntoVariables(ContentDataType type, bool soap, string content, string name, string expected)
        {
            var variables = new VariableDictionary();
            // Unstructured content is expected to be stored whole under the name given here.
            new ContentData { ContentDataType = type, DataInSoapMessage = soap }.SaveToVariables(content, variables, "EventData");
            Assert.Equal(expected, variables[name]?.ToString());
        }

        [Fact]
        public void SoapContentWithoutBodyIsRejected()
        {
            var content = new ContentData { ContentDataType = ContentDataType.XmlVariables, DataInSoapMessage = true };
            // The envelope has a Header but no Body to take variables from.
            Assert.ThrowsAny<Exception>(() => content.SaveToVariables(
                "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Header/></soap:Envelope>", new VariableDictionary(), "EventData"));
        }

        [Fact]
        public void ActionXmlRoundTripsAndResponseCarriesStatusAndMessages()
        {
            var group = new ActionGroup { Name = "Outer", RunMethod = ActionGroupRunMethod.Parallel, LoopIterations = 3, MessagingEnabled = true, MinimumMessageLevel = ActionMessageLevel.Warning };
            group.Add(new CountingAction { Name = Unique("R"), FailTimes = 99, IgnoreErrors = true });
            group.Add(new Actions.MessageAction { Message = new DataTarget { Value = "logged" } });
            // Holds markup characters and U+0001, which XML 1.0 does not allow in text, so the
            // round trip must carry it some other way.
            group.Private_VariableDictionary["Greeting"] = "Hi <there> & \u0001";

            string xml = group.ToXML();
            var copy = IntegrationAction.FromXML<ActionGroup>(xml);
            // Equal strings show nothing was lost or reordered by the load.
            Assert.Equal(xml, copy.ToXML());
            Assert.Equal("Hi <there> & \u0001", copy.Private_VariableDictionary["Greeting"]);
            // A loaded child is expected to point back to the loaded group as its Parent.
            Assert.Same(copy, copy.First().Parent);

            copy.LoopIterations = 1;
            RunGroup(copy);
            var response = ActionResponse.FromXML<ActionGroupResponse>(copy.Response.ToXml());
            Assert.Equal(IntegrationActionStatus.RanToCompletion, response.ActionStatus);
            Assert.Equal(copy.Response.ToXml(), response.ToXml());
            // With MinimumMessageLevel Warning, at least one Warning is expected in the response.
            Assert.Contains(response.Messages, m => m.Level == ActionMessageLevel.Warning);

            var messages = new ActionMessageCollection();
            messages.Add(new ActionMessage { Level = ActionMessageLevel.Error, Text = "failed" });
            messages.Add(new ActionMessage { Level = ActionMessageLevel.Info, Text = "done" });
            // The last Error-level message is expected, skipping the Info message added after it.
            Assert.Equal("failed", messages.LastErrorMessage);
        }

        [Fact]
        public void UnknownChildTypeStopsTheLoad()
        {
            // An element name with no matching action type inside Actions.
            var ex = Assert.ThrowsAny<Exception>(() => IntegrationAction.FromXML<ActionGroup>("<ActionGroup><Actions><NoSuchAction /></Actions></ActionGroup>"));
            Assert.Contains("NoSuchAction", ex.ToString());
        }

        [Fact]
        public void LoggedStateReplaysTheEvent()
        {
            string name = Unique("L");
            var action = new CountingAction { Name = name };
            var context = new ActionContext();
            context.Variables["Trail"] = "logged:";

            // GetActionContextStateXml is non-public, so it is reached by reflection.
            var captureState = typeof(IntegrationAction).GetMethod("GetActionContextStateXml", BindingFlags.NonPublic | BindingFlags.Instance);
            var state = IntegrationActionState.FromXML<IntegrationActionState>((string)captureState.Invoke(action, new object[] { context }));

            var replayed = IntegrationAction.FromXML<CountingAction>(state.IntegrationActionPropertiesXml);
            // Replays with the logged context, so Trail starts from "logged:" and gains the name.
            replayed.PlaybackSynchronously(state);
            Assert.Equal("logged:" + name, (string)replayed.Result.Variables["Trail"]);
        }

        [Fact]
        public void DeploymentPlanLoadsWithChecksumAndOrder()
        {
            string folder = Path.Combine(Path.GetTempPath(), Unique("plan"));
            Directory.CreateDirectory(folder);
            // Positions are given out of order so the later Sort has to reorder them.
            var plans = new[] { 3, 1, 2 }.Select(position =>
            {
                var plan = new DeploymentPlan { Name = "Plan" + position, PositionID = position };
                plan.Deployments.Add(new IntegrationDeploymentSettings());
                string file = Path.Combine(folder, position + ".xml");
                File.WriteAllText(file, Framework.Serialization.Serializer.ToString(plan));
                var loaded = DeploymentPlan.LoadDocument(file);
                // The checksum is expected to survive the save and the reload.
                Assert.Equal(plan.Checksum, loaded.Checksum);
                Assert.Single(loaded.Deployments);
                return loaded;
            }).ToList();

            // Uses DeploymentPlan's own ordering; names follow PositionID, so the expected list is
            // rising position.
            plans.Sort();
            Assert.Equal(new[] { "Plan1", "Plan2", "Plan3" }, plans.Select(p => p.Name));
            Assert.Throws<FileNotFoundException>(() => DeploymentPlan.LoadDocument(Path.Combine(folder, "missing.xml")));
        }

        [Fact]
        public void LicenceCheckRefusesAValidatedRun()
        {
            var trigger = new TimeTriggerIntegration { Name = "Checked" };
            // Passing true asks for validation, which is expected to fail with a message naming
            // the required Edition.
            var ex = Assert.Throws<InvalidIntegrationActionException>(() => trigger.Run(new ActionContext(), true));
            Assert.Contains("requires", ex.Message);
            Assert.Contains("Edition", ex.Message);
        }
    }
}
