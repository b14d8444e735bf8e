using System;
using System.Diagnostics;
using Seagull.Integrations.Actions;
using Xunit;

namespace Seagull.Integrations.Tests
{
    public class FlowTests
    {
        static SetOneVariableAction Set(string name, object value, string condition = null, string types = null)
        {
            var action = new SetOneVariableAction { Name = "Set " + name, VariableName = name, VariableValue = value };
            if (condition != null)
            {
                When(action, condition).ConditionExpression.VariableDataTypeString = types;
            }
            return action;
        }

        static IncrementVariableAction Increment(string name)
        {
            return new IncrementVariableAction { VariableName = name, ValueForCalculation = 1 };
        }

        static T Group<T>(T group, params IntegrationAction[] actions) where T : ActionGroup
        {
            foreach (var action in actions) group.Add(action);
            return group;
        }

        static CaseAction Case(CaseActionCondition condition, params IntegrationAction[] actions)
        {
            var caseAction = Group(new CaseAction(), actions);
            caseAction.CaseActionCondition = condition;
            return caseAction;
        }

        static T When<T>(T action, string condition) where T : IntegrationAction
        {
            action.RunType = ActionRunType.UseSingleLineCondition;
            action.ConditionExpression = new ActionConditionExpression { Expression = condition };
            return action;
        }

        static ActionContext Run(ActionGroup group)
        {
            group.RunSynchronously(false);
            return group.Result;
        }

        [Fact]
        public void ConditionalRun()
        {
            var falseCondition = Set("false", 1, "[t] <> 'item10'");
            var ctx = Run(Group(new ActionGroup(), Set("t", "item10"), Set("n", "2.5"), Set("s", "Hello World"),
                Set("natural", 1, "[%t%] > 'item9'"),
                Set("decimal", 1, "[n] > 2.25", "(n:Decimal)"),
                Set("text", 1, "[n] > 2.25"),
                Set("promoted", 1, "2 < [n] And [n] = 2.5", "(n:Decimal)"),
                Set("logic", 1, "Not ([t] = 'x') And ([n] = 'x' Or [n] = '2.5')"),
                Set("functions", 1, "Contains([s], 'lo W') And StartsWith([s], 'Hel') And Not EndsWith([s], 'Hel') And Contains([n], '.5')"),
                falseCondition,
                Set("malformed", 1, "[t] = = 'item10'")));
            Assert.Equal(1, ctx.Variables["natural"]);
            Assert.Equal(1, ctx.Variables["decimal"]);
            Assert.Null(ctx.Variables["text"]);
            Assert.Equal(1, ctx.Variables["promoted"]);
            Assert.Equal(1, ctx.Variables["logic"]);
            Assert.Equal(1, ctx.Variables["functions"]);
            Assert.Null(ctx.Variables["false"]);
            Assert.False(falseCondition.Response.ConditionExpressionResult);
            Assert.Null(ctx.Variables["malformed"]);
        }

        [Fact]
        public void SelectCase()
        {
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
            Assert.Null(run("5.0", new CaseActionConditionEquals { Value = "x" }).Variables["equals"]);
        }
    }
}
