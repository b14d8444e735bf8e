/*
 * Runs the host program's Main on integration files and checks its exit code and the text it
 * writes to standard error. Time triggers are also run directly to check interval timing, success
 * and failure counts, and the variables a loaded file gives its actions. Each written file goes
 * into a fresh temp folder, so tests share no files.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Seagull.Integrations.Host;
using Seagull.Integrations.Integrations;
using Xunit;

namespace Seagull.Integrations.Tests
{
    public class StartTests
    {
        /// <summary>
        /// A new GUID folder per call keeps paths unique. The file is always named
        /// test.integration, which the last test checks as IntegrationFileNameWithoutExtension.
        /// </summary>
        private static string WriteFile(string xml)
        {
            string folder = Path.Combine(Path.GetTempPath(), "start" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, "test.integration");
            File.WriteAllText(path, xml);
            return path;
        }

        /// <summary>
        /// Console.Error is swapped for a StringWriter around Main and restored in finally, even if
        /// Main throws.
        /// </summary>
        private static int RunProgram(string path, out string output)
        {
            var errors = new StringWriter();
            var stdError = Console.Error;
            Console.SetError(errors);
            try { return Program.Main(new[] { path }); }
            finally
            {
                Console.SetError(stdError);
                output = errors.ToString();
            }
        }

        [Fact]
        public void StartRunsEachIntegrationOfTheFileUpToTheLicenceRefusal()
        {
            // example.integration must sit in the test output folder. Main still exits with 0
            // while writing one refusal line per integration.
            int exitCode = RunProgram(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "example.integration"), out string output);
            Assert.Equal(0, exitCode);
            Assert.Contains("Every second: Action 'Every second' requires Automation Edition to run.", output);
            Assert.Contains("Twice: Action 'Twice' requires Automation Edition to run.", output);
        }

        [Fact]
        public void StartReportsAMissingOrMalformedFile()
        {
            // Exit code 1 for a path that does not exist, for truncated XML, and for an unknown
            // element, whose name appears in the error.
            Assert.Equal(1, RunProgram("/no/such/file.integration", out string output));
            Assert.Contains("does not exist", output);

            Assert.Equal(1, RunProgram(WriteFile("<IntegrationFile><Integrations>"), out output));
            Assert.Contains("Unable to load the integration file", output);

            Assert.Equal(1, RunProgram(WriteFile("<IntegrationFile><Integrations><Actions><NoSuchTrigger/></Actions></Integrations></IntegrationFile>"), out output));
            Assert.Contains("NoSuchTrigger", output);
        }

        [Fact]
        public void TimeTriggerRunsItsActionsOnEveryInterval()
        {
            string name = "T" + Guid.NewGuid().ToString("N");
            // Three runs 200 ms apart must take at least 600 ms, so each run follows a full
            // interval. FailTimes = 1 makes one run fail: 3 runs give 2 successes and 1 failure.
            var trigger = new TimeTriggerIntegration { IntervalCount = 3, IntervalMilliseconds = 200 };
            trigger.Actions.Add(new CountingAction { Name = name, FailTimes = 1 });

            var watch = Stopwatch.StartNew();
            trigger.Run(new ActionContext(), validate: false);
            Assert.Equal(WaitStatus.Completed, trigger.Wait(10000));
            Assert.True(watch.ElapsedMilliseconds >= 600);
            Assert.Equal(3, CountingAction.Runs[name]);
            Assert.Equal(2, trigger.SuccessTriggerCount);
            Assert.Equal(1, trigger.FailedTriggerCount);
        }

        [Fact]
        public void ActionsOfALoadedFileSeeTheFileVariables()
        {
            string path = WriteFile(@"<IntegrationFile Name='Vars'>
  <Variables><Variable Name='Greeting'>Hello</Variable></Variables>
  <Integrations><Actions>
    <TimeTriggerIntegration Name='Once' IntervalMilliseconds='0' IntervalCount='1'>
      <ActionGroup><Actions><CountingAction Name='Probe' Text='%Greeting% from %IntegrationFileFolder%' /></Actions></ActionGroup>
    </TimeTriggerIntegration>
  </Actions></Integrations>
</IntegrationFile>");
            var integrationFile = IntegrationFile.Load(path);
            var trigger = integrationFile.Integrations.OfType<TimeTriggerIntegration>().Single();
            Assert.Same(integrationFile, trigger.ParentIntegrationFile);

            // The context from CreateContext supplies Greeting and IntegrationFileFolder, which
            // the action expands into the Seen variable.
            var context = Program.CreateContext(integrationFile);
            trigger.Run(context, validate: false);
            trigger.Wait(10000);
            Assert.Equal("Hello from " + Path.GetDirectoryName(path), (string)trigger.Actions.Result.Variables["Seen"]);

            // Design-time variables come from the parent file without any run: its variables plus
            // its folder and name without extension.
            var designTime = trigger.Actions.Single().GetDesignTimeVariables();
            Assert.Equal("Hello", designTime["Greeting"]);
            Assert.Equal(Path.GetDirectoryName(path), designTime["IntegrationFileFolder"]);
            Assert.Equal("test", designTime["IntegrationFileNameWithoutExtension"]);
        }
    }
}
