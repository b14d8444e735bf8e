/*
 * Tests the shell, PowerShell and command-script actions. Each test builds an action with its
 * command or script text and sets options such as timeouts, asynchronous mode or failure handling.
 * It then runs the action through Run, which starts it without validation, waits, and returns the
 * first exception of the run. Results are checked through the ShellCommandOutput,
 * ShellCommandErrors and ShellCommandExceptions variables, or through the message collection for
 * scripts.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Seagull.Integrations.Actions;
using Xunit;

namespace Seagull.Integrations.Tests
{
    // Needs `pwsh` and the cmd.exe stand-in on PATH: .ci/setup-commands.sh.
    public class CommandsTests
    {
        // Runs the action behind the licence check; returns the context and the run's exception.
        private static Exception Run(IntegrationAction action, out dynamic vars)
        {
            // A fresh context for each run keeps variables from one run out of the next; vars is
            // taken only after Wait, so it holds the finished run's values.
            var context = new ActionContext();
            action.Run(context, validate: false);
            action.Wait();
            vars = context.Variables;
            // TplTask is non-public, so reflection reads it. Flatten and First turn its
            // AggregateException into the first inner failure, and the null-conditional gives null
            // when the task has no exception.
            var task = (System.Threading.Tasks.Task)typeof(IntegrationAction)
                .GetProperty("TplTask", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(action);
            return task.Exception?.Flatten().InnerExceptions.First();
        }

        /// <summary>
        /// Only the command text is set here; tests change the other options on the returned action
        /// before calling Run.
        /// </summary>
        private static ShellCommandAction Shell(string command)
        {
            var action = new ShellCommandAction();
            action.Command.Value = command;
            return action;
        }

        private static PowerShellCommandAction PowerShell(string command)
        {
            var action = new PowerShellCommandAction();
            action.Command.Value = command;
            return action;
        }

        [Fact]
        public void Shell_RunsProgramAndShellLinesInOrder_CapturingOutputAndErrors()
        {
            dynamic vars;
            // The tr pipe upper-cases the i, and the last line writes to standard error, so output
            // and errors are captured separately, each in line order.
            Assert.Null(Run(Shell("echo one two\necho piped | tr i I\necho oops >&2"), out vars));
            Assert.Equal("one two\npIped\n", (string)vars["ShellCommandOutput"]);
            Assert.Equal("oops\n", (string)vars["ShellCommandErrors"]);
        }

        [Fact]
        public void Shell_NonZeroExitFailsUnlessIgnored()
        {
            dynamic vars;
            // The exit code 3 must appear in the failure message, and standard error is still
            // captured even though the run failed.
            Assert.Contains("3", Run(Shell("echo bad >&2; exit 3"), out vars).Message);
            Assert.Equal("bad\n", (string)vars["ShellCommandErrors"]);

            // With IgnoreCommandFailure the non-zero exit on the first line neither fails the run
            // nor stops the second line, whose output is captured.
            var ignoring = Shell("exit 3\necho after");
            ignoring.IgnoreCommandFailure = true;
            Assert.Null(Run(ignoring, out vars));
            Assert.Equal("after\n", (string)vars["ShellCommandOutput"]);
        }

        [Fact]
        public void Shell_TimeoutStopsWaitingAndAsynchronousReturnsAtOnce()
        {
            dynamic vars;
            var slow = Shell("sleep 5");
            slow.ExecuteTimeout = 300;
            // One stopwatch spans both runs, so the 3000 ms bound shows that neither the timed-out
            // run nor the asynchronous run waited out its five-second sleep.
            var watch = Stopwatch.StartNew();
            Assert.IsType<TimeoutException>(Run(slow, out vars));

            var background = Shell("sleep 5");
            // Asynchronous returns without waiting for the process, so there is no error and no
            // delay.
            background.Asynchronous = true;
            Assert.Null(Run(background, out vars));
            Assert.True(watch.ElapsedMilliseconds < 3000, watch.ElapsedMilliseconds + " ms");
        }

        [Fact]
        public void PowerShell_CapturesOutput()
        {
            dynamic vars;
            Assert.Null(Run(PowerShell("Get-Date -Year 2020 -Month 1 -Day 2 -Format yyyy-MM-dd\n6*7"), out vars));
            // TrimEnd followed by one newline evens out however many trailing line breaks the
            // PowerShell output has; the second line checks that a bare expression's value is
            // emitted too.
            Assert.Equal("2020-01-02\n42\n", ((string)vars["ShellCommandOutput"]).TrimEnd() + "\n");
        }

        [Fact]
        public void PowerShell_ErrorsAndThrowsFail_TimeoutStops()
        {
            dynamic vars;
            // Write-Error output fails the run and lands in ShellCommandErrors, while a thrown
            // error lands in ShellCommandExceptions; in both cases the text also reaches the
            // exception message.
            Assert.Contains("bad thing", Run(PowerShell("Write-Error 'bad thing'"), out vars).Message);
            Assert.Contains("bad thing", (string)vars["ShellCommandErrors"]);

            Assert.Contains("boom", Run(PowerShell("throw 'boom'"), out vars).Message);
            Assert.Contains("boom", (string)vars["ShellCommandExceptions"]);

            var slow = PowerShell("Start-Sleep 30");
            // A 1500 timeout against a 30-second sleep must end the wait with a TimeoutException.
            slow.ExecuteTimeout = 1500;
            Assert.IsType<TimeoutException>(Run(slow, out vars));
        }

        private static IntegrationCommandScriptAction Script(string script)
        {
            // Messaging at Info level is switched on so that ECHO lines reach MessageCollection,
            // where the script test looks for them.
            var action = new IntegrationCommandScriptAction { MessagingEnabled = true, MinimumMessageLevel = ActionMessageLevel.Info };
            action.Script.Value = script;
            return action;
        }

        [Fact]
        public void Script_SetEchoWaitRun()
        {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
            // The script sets a variable, echoes it, waits, and runs a shell line that writes it
            // to a temp file, then ends; the ECHO after END must never run.
            var script = Script("%SET% greeting = hello world\n%ECHO% %greeting%!\n%WAIT% 10\n%RUN% echo %greeting% > " + file + "\n%END%\n%ECHO% not run");
            dynamic vars;
            Assert.Null(Run(script, out vars));
            // The spaces around the equals sign are not part of the stored value.
            Assert.Equal("hello world", (string)vars["greeting"]);
            Assert.Equal("hello world\n", File.ReadAllText(file));
            var texts = script.MessageCollection.ToList().Select(m => m.Text).ToList();
            Assert.Contains("hello world!", texts);
            Assert.DoesNotContain("not run", texts);
            File.Delete(file);
        }

        [Fact]
        public void Script_BadLinesAreReported()
        {
            dynamic vars;
            // Each line on its own must fail with an ActionException: a line with no command, SET
            // without a value, WAIT with a non-number, a RUN whose command exits non-zero, and an
            // unknown command.
            foreach (string line in new[] { "echo plain", "%SET% novalue", "%WAIT% soon", "%RUN% exit 3", "%NOPE% x" })
                Assert.IsAssignableFrom<ActionException>(Run(Script(line), out vars));
        }

        [Fact]
        public void Script_BtwRunsNestedCommandLinePrint_UpToTheLicenceRefusal()
        {
            dynamic vars;
            // END separates the BTW command line from the CSV data that follows it; the run goes
            // as far as the licence refusal, which surfaces as InvalidIntegrationActionException.
            var error = Run(Script("%BTW% /AF=\"label.btw\" /P /D\n%END%\nName,Qty\nBolt,5"), out vars);
            Assert.IsType<InvalidIntegrationActionException>(error);
            Assert.Contains("requires", error.Message);
        }
    }
}
