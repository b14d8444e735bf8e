/*
 * Tests integration action flow by building action trees in code, running them synchronously and
 * reading the variables left in the shared ActionContext. The static helpers compose the trees:
 * Set and Increment make leaf actions, Group and Case fill containers, When attaches a single-line
 * condition, and Run executes the outer group and returns its Result. Each test then checks which
 * Set actions fired, covering condition expressions, Select Case matching, For and While loops,
 * Goto modes, Delay and Stop, variable arithmetic, messages and string transforms. The assertions
 * read a null variable as an action that did not run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Seagull.Integrations.Actions;
using Xunit;

namespace Seagull.Integrations.Tests
{
    public class FlowTests
    {
        /// <summary>
        /// The action is named "Set " plus the variable name, which is the name a GotoAction target
        /// such as "Set c" must match. The types string is applied only together with a condition,
        /// through the ConditionExpression that When creates; with a null condition it is ignored.
        /// </summary>
        static SetOneVariableAction Set(string name, object value, string condition = null, string types = null)
        {
            var action = new SetOneVariableAction { Name = "Set " + name, VariableName = name, VariableValue = value };
            if (condition != null)
            {
                When(action, condition).ConditionExpression.VariableDataTypeString = types;
            }
            return action;
        }

        /// <summary>
        /// Steps by 1. The tests read the outcome back as a decimal such as 4m, while Set keeps its
        /// value as given, such as the int 1.
        /// </summary>
        static IncrementVariableAction Increment(string name)
        {
            return new IncrementVariableAction { VariableName = name, ValueForCalculation = 1 };
        }

        /// <summary>
        /// Adds the actions in argument order, which the tests rely on as run order. It returns the
        /// same container typed as T so loops, Select Case and plain groups can be nested inline.
        /// </summary>
        static T Group<T>(T group, params IntegrationAction[] actions) where T : ActionGroup
        {
            foreach (var action in actions) group.Add(action);
            return group;
        }

        /// <summary>
        /// A case is itself a group whose actions run when its condition matches. A bare
        /// CaseActionCondition serves as the default branch in SelectCase, where 9 matches nothing
        /// else and lands there.
        /// </summary>
        static CaseAction Case(CaseActionCondition condition, params IntegrationAction[] actions)
        {
            var caseAction = Group(new CaseAction(), actions);
            caseAction.CaseActionCondition = condition;
            return caseAction;
        }

        /// <summary>
        /// RunType and ConditionExpression are set together so the action is gated by the
        /// expression. The same helper gives WhileActionGroup its loop condition.
        /// </summary>
        static T When<T>(T action, string condition) where T : IntegrationAction
        {
            action.RunType = ActionRunType.UseSingleLineCondition;
            action.ConditionExpression = new ActionConditionExpression { Expression = condition };
            return action;
        }

        /// <summary>
        /// The group runs before its Result is returned, so callers read final variable values
        /// straight away.
        /// </summary>
        static ActionContext Run(ActionGroup group)
        {
            group.RunSynchronously(false);
            return group.Result;
        }

        [Fact]
        public void ConditionalRun()
        {
            // Kept in a local so the test can also read its Response and confirm the condition
            // evaluated to false, not merely that the variable stayed null.
            var falseCondition = Set("false", 1, "[t] <> 'item10'");
            // t is item10, n is the text 2.5 and s is Hello World; each later Set fires only when
            // its condition holds. The test expects item10 to rank above item9, and n declared
            // Decimal to compare numerically above 2.25. Without that declaration, [n] > 2.25 is
            // expected false, so text stays null. The undefined %nope% is expected to stay
            // literal, which makes the Not(...) comparison true, and the malformed expression
            // leaves its variable null.
            var ctx = Run(Group(new ActionGroup(), Set("t", "item10"), Set("n", "2.5"), Set("s", "Hello World"),
                Set("natural", 1, "[%t%] > 'item9'"),
                Set("decimal", 1, "[n] > 2.25", "(n:Decimal)"),
                Set("text", 1, "[n] > 2.25"),
                Set("promoted", 1, "2 < [n] And [n] = 2.5", "(n:Decimal)"),
                Set("logic", 1, "Not ([t] = 'x') And ([n] = 'x' Or [n] = '2.5')"),
                Set("functions", 1, "Contains([s], 'lo W') And StartsWith([s], 'Hel') And Not EndsWith([s], 'Hel') And Contains([n], '.5')"),
                falseCondition,
                Set("undefinedKept", 1, "Not ([t] = 'item%nope%10')"),
                Set("malformed", 1, "[t] = = 'item10'")));
            Assert.Equal(1, ctx.Variables["natural"]);
            Assert.Equal(1, ctx.Variables["decimal"]);
            Assert.Null(ctx.Variables["text"]);
            Assert.Equal(1, ctx.Variables["promoted"]);
            Assert.Equal(1, ctx.Variables["logic"]);
            Assert.Equal(1, ctx.Variables["functions"]);
            Assert.Null(ctx.Variables["false"]);
            Assert.False(falseCondition.Response.ConditionExpressionResult);
            Assert.Equal(1, ctx.Variables["undefinedKept"]);
            Assert.Null(ctx.Variables["malformed"]);
            // Each pair is written as (name:Type), joined by commas in input order, with a
            // duplicate name kept. This is the same format passed as the types argument of Set.
            Assert.Equal("(n:Text),(n:Decimal)", ActionConditionExpression.ToVariableDataTypeString(new[] { new KeyValuePair<string, VariableDataType>("n", VariableDataType.Text), new KeyValuePair<string, VariableDataType>("n", VariableDataType.Decimal) }));
        }

        [Fact]
        public void SelectCase()
        {
            // Builds v, then a Select Case on %v% with four cases in order: equals 5, a between
            // case (by default 20 to 10, a reversed range), any of 7 or 30, and a default.
            // textCase replaces only the second case. Expected: 5.0 matches 5 numerically, 15
            // falls inside the reversed range, 30 hits anyOf and 9 reaches the default.
            Func<string, CaseActionCondition, ActionContext> run = (value, textCase) => Run(Group(new ActionGroup(), Set("v", value),
                Group(new SelectCaseAction { ConditionVariableName = "%v%" },
                    Case(new CaseActionConditionEquals { Value = "5" }, Set("equals", 1)),
                    Case(textCase ?? new CaseActionConditionInBetween { StartRange = "20", EndRange = "10" }, Set("between", 1)),
                    Case(new CaseActionConditionIsAnyOf { Values = { "7", "30" } }, Set("anyOf", 1)),
                    Case(new CaseActionCondition(), Set("default", 1)))));
            Assert.Equal(1, run("5.0", null).Variables["equals"]);
            Assert.Equal(1, run("15", null).Variables["between"]);
            Assert.Equal(1, run("30", null).Variables["anyOf"]);
            Assert.Equal(1, run("9", null).Variables["default"]);
            // Text compares in natural order: item3 lies between item2 and item10.
            Assert.Equal(1, run("item3", new CaseActionConditionInBetween { StartRange = "item2", EndRange = "item10" }).Variables["between"]);
            // Only the second case changed, to a text value, yet the first case no longer matches.
            // So the test expects 5.0 to stop equalling 5 once any case value is non-numeric.
            Assert.Null(run("5.0", new CaseActionConditionEquals { Value = "x" }).Variables["equals"]);
        }

        [Fact]
        public void Loops()
        {
            // count starts at 0, and end holds 10 so EndValue can be given as %end%. The body
            // increments count and records whether index ever equalled 1.5 or 7.
            Func<string, string, string, bool, ActionContext> forLoop = (start, end, step, up) => Run(Group(new ActionGroup(), Set("count", 0), Set("end", "10"),
                Group(new ForLoopActionGroup { StartValue = start, EndValue = end, IterationValue = step, IsIncrement = up },
                    Increment("count"), Set("sawHalf", 1, "[index] = 1.5"), Set("sawSeven", 1, "[index] = 7"))));
            // Counting 1 to 10 by 3 visits 1, 4, 7 and 10. That gives count 4, leaves index at its
            // last value 10 and sees 7.
            var ctx = forLoop("1", "%end%", "3", true);
            Assert.Equal(new object[] { 4m, 10m, 1 }, new[] { ctx.Variables["count"], ctx.Variables["index"], ctx.Variables["sawSeven"] });
            // Counting down from 10 by 3 visits 10, 7, 4 and 1, so count is 4 and index ends at 1.
            ctx = forLoop("10", "1", "3", false);
            Assert.Equal(new object[] { 4m, 1m, 1 }, new[] { ctx.Variables["count"], ctx.Variables["index"], ctx.Variables["sawSeven"] });
            // A fractional step visits 1, 1.5 and 2, so count is 3 and 1.5 is seen.
            ctx = forLoop("1", "2", "0.5", true);
            Assert.Equal(new object[] { 3m, 1 }, new[] { ctx.Variables["count"], ctx.Variables["sawHalf"] });

            // The While group re-checks [i] < 3 before each pass. i goes 1, 2, 3 and the loop
            // stops, leaving a decimal 3 because Increment produced it.
            ctx = Run(Group(new ActionGroup(), Set("i", 0),
                Group(When(new WhileActionGroup(), "[i] < 3"), Increment("i"))));
            Assert.Equal(3m, ctx.Variables["i"]);
        }

        [Fact]
        public void GoTo()
        {
            // The Goto jumps forward to the action named Set c, so Set b is skipped.
            var ctx = Run(Group(new ActionGroup(), new GotoAction { TargetActionName = "Set c" }, Set("b", 1), Set("c", 1)));
            Assert.Equal(new object[] { null, 1 }, new[] { ctx.Variables["b"], ctx.Variables["c"] });

            // A For loop given only EndValue 3. Each pass increments count and then runs a Goto in
            // the given mode, which sits before Set after.
            Func<GotoActionMode, ActionContext> loop = mode => Run(Group(new ActionGroup(), Set("count", 0),
                Group(new ForLoopActionGroup { EndValue = "3" }, Increment("count"), new GotoAction { Mode = mode }, Set("after", 1))));
            // Break leaves the loop on the first pass: count is 1 and after is never set.
            ctx = loop(GotoActionMode.Break);
            Assert.Equal(new object[] { 1m, null }, new[] { ctx.Variables["count"], ctx.Variables["after"] });
            // Continue skips the rest of each pass but keeps looping: all three passes count, and
            // after stays null.
            ctx = loop(GotoActionMode.Continue);
            Assert.Equal(new object[] { 3m, null }, new[] { ctx.Variables["count"], ctx.Variables["after"] });

            // Case 1 moves the value on and re-enters the Select Case at Case 2.
            ctx = Run(Group(new ActionGroup(), Set("v", "1"),
                Group(new SelectCaseAction { ConditionVariableName = "%v%" },
                    Case(new CaseActionConditionEquals { Value = "1" }, Set("one", 1), new GotoAction { Mode = GotoActionMode.SpecifySelectCase, TargetSelectCaseCondition = "Case 2" }),
                    Case(new CaseActionConditionEquals { Value = "2" }, Set("two", 1)))));
            // Both case bodies ran. No action changes v, so Case 2 was reached through its label,
            // not by matching the value.
            Assert.Equal(new object[] { 1, 1 }, new[] { ctx.Variables["one"], ctx.Variables["two"] });
        }

        [Fact]
        public void DelayAndStop()
        {
            // The stopwatch spans the whole run, so the 200 ms lower bound shows the delay held up
            // the synchronous run.
            var watch = Stopwatch.StartNew();
            // Stop without ReportError ends the group early: after stays null, yet the status is
            // RanToCompletion.
            var group = Group(new ActionGroup(), new DelayAction { DelayMilliseconds = 200 }, Set("x", "quiet"), new StopAction(), Set("after", 1));
            var ctx = Run(group);
            Assert.True(watch.ElapsedMilliseconds >= 200);
            Assert.Equal(new object[] { "quiet", null }, new[] { ctx.Variables["x"], ctx.Variables["after"] });
            Assert.Equal(IntegrationActionStatus.RanToCompletion, group.Status);

            // With ReportError the group ends Faulted, and the message has %x% expanded from the
            // context.
            group = Group(new ActionGroup(), Set("x", "bad"), new StopAction { ReportError = true, ErrorMessage = "stopped: %x%" }, Set("after", 1));
            Run(group);
            Assert.Equal(IntegrationActionStatus.Faulted, group.Status);
            Assert.Contains("stopped: bad", group.LastErrorMessage);
        }

        [Fact]
        public void Variables()
        {
            // SetVariablesAction stores the values as text. The arithmetic actions later turn "1"
            // and "5" into numbers.
            var setMany = new SetVariablesAction();
            setMany.Variables["a"] = "1";
            setMany.Variables["Counter"] = "5";
            var increment = Increment("Counter");
            // Expected: a is 1 - 3 = -2 and Counter is 5 + 1 = 6, both decimals after arithmetic,
            // while b keeps the int 2.
            var ctx = Run(Group(new ActionGroup(), setMany, Set("b", 2), increment,
                new DecrementVariableAction { VariableName = "a", ValueForCalculation = 3 }));
            Assert.Equal(new object[] { -2m, 2, 6m }, new[] { ctx.Variables["a"], ctx.Variables["b"], ctx.Variables["Counter"] });
            // Each action's Response keeps its own view. The increment reports 6, while
            // SetVariablesAction still reports the string 5 it set, unchanged by the later
            // increment.
            Assert.Equal(6m, (decimal)increment.Response.Result.Properties["Counter"]);
            Assert.Equal("5", (string)setMany.Response.Result.Properties["Counter"]);

            // Incrementing non-numeric text faults the group, and its error message names the
            // variable as %c%.
            var group = Group(new ActionGroup(), Set("c", "abc"), Increment("c"));
            Run(group);
            Assert.Equal(IntegrationActionStatus.Faulted, group.Status);
            Assert.Contains("%c%", group.LastErrorMessage);
        }

        [Fact]
        public void LogMessage()
        {
            // Level Warning meets MinimumMessageLevel Warning, and MessagingEnabled is on, so the
            // message is collected. Message is a DataTarget, so %x% is expanded at run time.
            var message = new MessageAction { Level = ActionMessageLevel.Warning, Message = DataTarget.CreateDataTarget("count is %x%"), MinimumMessageLevel = ActionMessageLevel.Warning, MessagingEnabled = true };
            Run(Group(new ActionGroup(), Set("x", 5), message));
            // Response properties are read dynamically and cast before comparing.
            Assert.Equal("count is 5", (string)message.Response.Result.Properties.Message);
            Assert.Equal(ActionMessageLevel.Warning, (ActionMessageLevel)message.Response.Result.Properties.Level);
            Assert.Contains(message.MessageCollection.ToList(), m => m.Text == "count is 5" && m.Level == ActionMessageLevel.Warning);
        }

        /// <summary>
        /// Columns are type, syntax, search, new text, max occurrences, source and expected. A max
        /// of 0 replaces every match, while 1 replaces only the first. In Literal mode %v% expands
        /// to b before searching. In Wildcards, ? matches one character, * stops at a line end, a
        /// backslash escapes * and $ anchors at a line end. A regular-expression replacement can
        /// use $1. Prepend and Append take an empty search text.
        /// </summary>
        [Theory]
        [InlineData(StringTransformType.Replace, StringTransformSearchSyntax.Literal, "%v%", "X", 1, "abc abc", "aXc abc")]
        [InlineData(StringTransformType.Replace, StringTransformSearchSyntax.Wildcards, "a?c", "X", 0, "abc a*c", "X X")]
        [InlineData(StringTransformType.Replace, StringTransformSearchSyntax.Wildcards, "a\\*c$", "X", 0, "a*c\r\na*cb", "X\r\na*cb")]
        [InlineData(StringTransformType.Delete, StringTransformSearchSyntax.Wildcards, "b*c", "", 0, "abbbcd", "ad")]
        [InlineData(StringTransformType.Replace, StringTransformSearchSyntax.Wildcards, "c*", "X", 0, "abc\r\nd", "abX\r\nd")]
        [InlineData(StringTransformType.Replace, StringTransformSearchSyntax.RegularExpression, "(\\d+)", "<$1>", 0, "a1b22", "a<1>b<22>")]
        [InlineData(StringTransformType.InsertBefore, StringTransformSearchSyntax.RegularExpression, "\\d", "#", 2, "a1b22", "a#1b#22")]
        [InlineData(StringTransformType.InsertAfter, StringTransformSearchSyntax.Literal, "b", "#", 0, "abcb", "ab#cb#")]
        [InlineData(StringTransformType.InsertBefore, StringTransformSearchSyntax.Literal, "b", "#", 0, "abc", "a#bc")]
        [InlineData(StringTransformType.DeleteEverythingBefore, StringTransformSearchSyntax.Literal, "c", "", 0, "abcabc", "cabc")]
        [InlineData(StringTransformType.DeleteEverythingAfter, StringTransformSearchSyntax.RegularExpression, "b.", "", 0, "abcabc", "abc")]
        [InlineData(StringTransformType.Prepend, StringTransformSearchSyntax.Wildcards, "", "\\x3E ", 0, "abc", "> abc")]
        [InlineData(StringTransformType.Append, StringTransformSearchSyntax.Wildcards, "", "!", 0, "abc", "abc!")]
        public void SearchAndReplace(StringTransformType type, StringTransformSearchSyntax syntax, string search, string newText, int max, string source, string expected)
        {
            // Source is a DataTarget built from the row text. OutputVariableName routes the
            // transformed text into the variable out, which the assertion reads.
            var transform = new StringTransformAction
            {
                Source = DataTarget.CreateDataTarget(source.Replace("\\r\\n", "\r\n")), Type = type, SearchSyntax = syntax,
                SearchText = search, NewText = newText, MaxOccurrences = max, OutputVariableName = "out"
            };
            // v is set to b first so the Literal %v% row searches for b.
            var ctx = Run(Group(new ActionGroup(), Set("v", "b"), transform));
            Assert.Equal(expected.Replace("\\r\\n", "\r\n"), ctx.Variables["out"]);
        }
    }
}
