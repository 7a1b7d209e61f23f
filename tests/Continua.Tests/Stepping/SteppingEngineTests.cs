/*
 * Runs stepping actions through StageRunner, which chains them and runs them on the agent's stage
 * context. Each test then reads Build variables and the captured messages. The tests cover
 * If/Else, While, ForEach, ForEachFile, ExitLoop, Try/Catch/Finally and Group, together with
 * SetVariable's operations. They also check how masked values appear in log text, how a build log
 * writer closes open message groups, how an error pattern grades output, and that a context made
 * with the shorter constructor logs to the log it was given.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using Continua.Common.Expressions;
using Continua.Modules.Builds;
using Continua.Modules.Builds.Agent.Context;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.EventHandlers;
using Continua.Modules.Builds.Logging;
using Continua.Shared.Logging;
using Continua.Shared.Variables;
using Continua.Stepping.Actions;
using Continua.Stepping.Common;
using Continua.Stepping.Variables;
using Continua.Variables.Common;
using Xunit;
using Action = Continua.Stepping.Common.Action;

namespace Continua.Tests.Stepping
{
    public class SteppingEngineTests
    {
        /// <summary>
        /// Reference expansion is on, so values such as %Item% are resolved when the action runs.
        /// </summary>
        private static SetVariableAction Set(string variable, string value, SetVariableOperation operation = SetVariableOperation.Replace) =>
            new SetVariableAction { Variable = variable, Values = new[] { value }, Operation = operation, ExpandVariableReferences = true };

        /// <summary>
        /// Variables are declared empty beforehand. Setting an undeclared one fails, which the
        /// try/catch test relies on.
        /// </summary>
        private static StageRunner Stage(params string[] textVariables)
        {
            var stage = new StageRunner();
            foreach (var name in textVariables)
                stage.Build.Add(name, "", "", ElementType.Text);
            return stage;
        }

        [Theory]
        [InlineData("yes", "then")]
        [InlineData("no", "else")]
        public void IfRunsItsChildrenOrTheElseAfterIt(string answer, string expected)
        {
            var stage = Stage("Answer", "Branch");
            stage.Build.SetValue("Answer", answer);

            // Else is chained as the If's Next and runs only when the condition is false.
            var result = stage.Run(
                new IfAction("%Answer%", Operator.Equals, "yes") { FirstChild = Set("Branch", "then") },
                new ElseAction { FirstChild = Set("Branch", "else") });

            Assert.True(result.Success);
            Assert.Equal(expected, stage.Value("Branch"));
        }

        [Fact]
        public void WhileRepeatsItsChildrenUntilTheConditionIsFalse()
        {
            var stage = Stage();
            stage.Build.Add("Count", "", "0", ElementType.Numeric);

            // Each iteration adds 1 to the number: 0, 1, 2, 3. The loop stops when 3 < 3 is false.
            var result = stage.Run(new WhileAction("%Count%", Operator.LessThan, "3") { FirstChild = Set("Count", "1", SetVariableOperation.AppendOrIncrement) });

            Assert.True(result.Success);
            Assert.Equal("3", stage.Value("Count"));
        }

        [Fact]
        public void ForEachSetsItsVariableToEachItem()
        {
            var stage = Stage("Item", "Seen");

            // "a, b,,c" is split on commas, trimmed and stripped of the blank entry, leaving a, b
            // and c; appending them gives "abc".
            stage.Run(new ForEachAction { ListOfItems = new[] { "a, b,,c" }, ListItemSeparator = ListSeparator.Comma, TrimSpaces = true, SkipBlankEntries = true, ListItemVariable = "Item",
                FirstChild = Set("Seen", "%Item%", SetVariableOperation.AppendOrIncrement) });

            Assert.Equal("abc", stage.Value("Seen"));
        }

        /// <summary>
        /// A masked value that splits into more items than its mask: the items past the end of
        /// the masked list show as asterisks when the variable is set and in the iteration text.
        /// </summary>
        [Fact]
        public void ForEachShowsNoItemOfAMaskedValueThatItsMaskLacks()
        {
            var stage = Stage("Item");
            stage.Build.Add("Secret", "", "one,secret2", ElementType.Text, maskValue: true);
            // "a,%Secret%" expands to three items, and the last one, secret2, exists only inside
            // the masked value.
            var forEach = new ForEachAction { ListOfItems = new[] { "a,%Secret%" }, ListItemSeparator = ListSeparator.Comma, ListItemVariable = "Item", LogCurrentListItem = true };

            Assert.True(stage.Run(forEach).Success);

            // The variable holds the real item, while messages and the iteration text show only
            // asterisks.
            Assert.Equal("secret2", stage.Value("Item"));
            Assert.DoesNotContain(stage.Messages, m => m.Text.Contains("secret2"));
            Assert.Equal("**********", forEach.LatestExecution.IterationText);
        }

        [Fact]
        public void ForEachFileSetsItsVariableToEachMatchedFile()
        {
            var stage = Stage("File", "Seen");
            foreach (var name in new[] { "a.txt", "b.txt", "c.log" })
                File.WriteAllText(Path.Combine(stage.WorkspacePath, name), "");

            // Only the two .txt files match, and they are visited in name order.
            stage.Run(new ForEachFileAction { RootDirectory = stage.WorkspacePath, FilePatterns = new[] { "*.txt" }, FileNameVariable = "File", FileOrder = FileOrder.Name,
                FirstChild = Set("Seen", "%File%;", SetVariableOperation.AppendOrIncrement) });

            Assert.Equal("a.txt;b.txt;", stage.Value("Seen"));
        }

        [Theory]
        [InlineData(false, "a")]
        [InlineData(true, "ac")]
        public void ExitLoopEndsTheLoopOrOnlyTheIteration(bool continueLoop, string expected)
        {
            var stage = Stage("Item", "Seen");
            var append = Set("Seen", "%Item%", SetVariableOperation.AppendOrIncrement);

            // ExitLoop fires on item b; its Next, the append, runs only when ExitLoop does not
            // fire. Without Continue the loop ends, so Seen is "a". With Continue only b's
            // iteration is skipped, so Seen is "ac". In both cases the action after the loop runs.
            var result = stage.Run(
                new ForEachAction { ListOfItems = new[] { "a,b,c" }, ListItemSeparator = ListSeparator.Comma, ListItemVariable = "Item",
                    FirstChild = new ExitLoopAction { Conditional = true, Left = "%Item%", Operator = Operator.Equals, Right = "b", Continue = continueLoop, Next = append } },
                Set("Item", "after"));

            Assert.True(result.Success);
            Assert.Equal(expected, stage.Value("Seen"));
            Assert.Equal("after", stage.Value("Item"));
        }

        [Theory]
        [InlineData(false, true, true, "")]
        [InlineData(true, true, true, "caught")]
        [InlineData(true, false, false, "")]
        public void CatchHandlesAFailureAndFinallyAlwaysRuns(bool fail, bool withCatch, bool success, string caught)
        {
            var stage = Stage("Caught", "Finally");
            // Setting the undeclared "Undefined" makes the try fail. A catch turns that into
            // success, and without one the run fails. Finally runs in all three cases.
            var actions = new List<Action> { new TryAction { FirstChild = Set(fail ? "Undefined" : "Caught", "") } };
            if (withCatch)
                actions.Add(new CatchAction { FirstChild = Set("Caught", "caught") });
            actions.Add(new FinallyAction { FirstChild = Set("Finally", "finally") });

            var result = stage.Run(actions.ToArray());

            Assert.Equal(success, result.Success);
            Assert.Equal(caught, stage.Value("Caught"));
            Assert.Equal("finally", stage.Value("Finally"));
        }

        [Fact]
        public void GroupRunsItsEnabledChildrenOnly()
        {
            var stage = Stage("A", "B");
            // The disabled first child is skipped, but its Next still runs.
            var disabled = Set("A", "set");
            disabled.Enabled = false;
            disabled.Next = Set("B", "set");

            var result = stage.Run(new GroupAction { FirstChild = disabled });

            Assert.True(result.Success);
            Assert.Equal("", stage.Value("A"));
            Assert.Equal("set", stage.Value("B"));
        }

        [Theory]
        [InlineData(true, false, "x-x-x")]
        [InlineData(false, true, "A-x-A")]
        [InlineData(true, true, "x-a-A")]
        public void SetVariableReplacesRegexMatchesAsAsked(bool ignoreCase, bool firstMatchOnly, string expected)
        {
            var stage = Stage("Value");
            stage.Build.SetValue("Value", "A-a-A");

            // The input is "A-a-A". Ignoring case with every match replaced gives x-x-x. Matching
            // case on the first match only replaces the middle a, giving A-x-A. Ignoring case on
            // the first match only replaces the leading A, giving x-a-A.
            stage.Run(new SetVariableAction { Variable = "Value", Operation = SetVariableOperation.RegexReplace, Pattern = "a", ReplacementText = "x", RegExIgnoreCase = ignoreCase, RegExFirstMatchOnly = firstMatchOnly });

            Assert.Equal(expected, stage.Value("Value"));
        }

        /// <summary>
        /// 5 plus 2.5 gives 7.5, text is appended, and a date is refused: the run fails and the
        /// value is unchanged.
        /// </summary>
        [Theory]
        [InlineData(ElementType.Numeric, "5", "2.5", true, "7.5")]
        [InlineData(ElementType.Text, "ab", "c", true, "abc")]
        [InlineData(ElementType.Date, "2024-01-31", "1", false, "2024-01-31")]
        public void SetVariableIncrementsNumbersAppendsTextAndRefusesDates(ElementType type, string value, string increment, bool success, string expected)
        {
            var stage = Stage();
            stage.Build.Add("Value", "", value, type);

            var result = stage.Run(Set("Value", increment, SetVariableOperation.AppendOrIncrement));

            Assert.Equal(success, result.Success);
            Assert.Equal(expected, stage.Value("Value"));
        }

        [Fact]
        public void IncrementingAMaskedNumberLogsNeitherTheAmountNorTheResult()
        {
            var stage = Stage();
            stage.Build.Add("Value", "", "40", ElementType.Numeric, maskValue: true);

            Assert.True(stage.Run(Set("Value", "2", SetVariableOperation.AppendOrIncrement)).Success);

            Assert.Equal("42", stage.Value("Value"));
            // Neither the amount nor the new value 42 may appear; both show as asterisks.
            Assert.Contains(stage.Messages, m => m.Text.EndsWith(" has been incremented by '**********' and its value is **********."));
        }

        [Fact]
        public void VariableValidationLogsNoAmountWhenIncrementingAMaskedNumber()
        {
            var stage = Stage();
            stage.Build.Add("Value", "", "40", ElementType.Numeric, maskValue: true);

            Assert.True(new VariableValidation(stage, stage.Build).SetVariable("Value", "2", appendOrIncrement: true));

            Assert.Equal("42", stage.Value("Value"));
            // This path writes "masked" instead of asterisks, and it logs exactly one message.
            Assert.Equal("Variable '%Value%' has been incremented by 'masked' and its value is masked.", stage.Messages.Single().Text);
        }

        /// <summary>
        /// A build event handler that increments a masked number logs neither the amount nor the
        /// result.
        /// </summary>
        [Fact]
        public void BuildEventLogsNoAmountWhenIncrementingAMaskedNumber()
        {
            var stage = Stage();
            var variable = stage.Build.Add("Value", "", "40", ElementType.Numeric, maskValue: true);

            // SetNewValue is private and static, so it is called by reflection with the stage as
            // its log.
            typeof(BuildEventBuildManager).GetMethod("SetNewValue", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { stage, variable, "2", SetVariableOperation.AppendOrIncrement });

            Assert.Equal("42", variable.Value);
            // The text is matched exactly as this path writes it, including "it's".
            Assert.Equal("Variable '%Value%' has been incremented by '**********' and it's value is **********.", stage.Messages.Single().Text);
        }

        /// <summary>
        /// The build log's sessions, recording each message group the writer appends.
        /// </summary>
        private sealed class LogRecorder : RealProxy
        {
            /// <summary>
            /// Each proxy made for a returned session shares the same Appended list, so every
            /// append lands in one place.
            /// </summary>
            public LogRecorder(Type type, List<string> appended) : base(type) { Appended = appended; }

            public List<string> Appended { get; }

            public override IMessage Invoke(IMessage msg)
            {
                var call = (IMethodCallMessage)msg;
                var type = ((MethodInfo)call.MethodBase).ReturnType;
                // The second argument is the list of messages. Each one is recorded as its group
                // type followed by its text.
                if (call.MethodName == nameof(ILogWriterSession.AppendMessages))
                    Appended.AddRange(((List<Message>)call.Args[1]).Cast<MessageGroup>().Select(m => m.GroupType + " " + m.Text));
                // A call returning a session gets another recording proxy. Other value types get
                // their default value, and void or reference types get null.
                var result = type == typeof(ILogWriterSession) ? new LogRecorder(type, Appended).GetTransparentProxy() : type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
                return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
            }
        }

        /// <summary>
        /// Two message groups still open when an execution completes are each ended once in the
        /// build log.
        /// </summary>
        [Fact]
        public void GroupsLeftOpenAreEndedOnceWhenTheExecutionCompletes()
        {
            var log = new LogRecorder(typeof(ILogSessionManager), new List<string>());
            var writer = new BuildLogWriter("Ws", (ILogSessionManager)log.GetTransparentProxy(), Log.Write);
            var action = new LogAction("Group", "Group");
            var execution = new Execution(Guid.NewGuid());
            // The writer is given a stage before any action begins.
            writer.OnResumeStage(new Stage(null, new StageDefinition()));
            writer.OnActionBegin(action);
            writer.OnExecutionBegin(action, execution);
            writer.OnMessage(new MessageGroup(MessageGroupType.Begin, MessageStatusType.Information, "outer"));
            writer.OnMessage(new MessageGroup(MessageGroupType.Begin, MessageStatusType.Information, "inner"));
            // Completing the execution must close the inner group first, then the outer one, each
            // exactly once.
            writer.OnExecutionComplete(action, execution);

            Assert.Equal(new[] { "Begin outer", "Begin inner", "End inner", "End outer" }, log.Appended);
        }

        /// <summary>
        /// An error pattern with no actions key grades the output of every action, as the agent's
        /// stage context grades each line an action logs.
        /// </summary>
        [Fact]
        public void AnErrorPatternWithNoActionsGradesTheOutputOfAnyAction()
        {
            var pattern = new MessagePattern();
            // The pattern has no actions key, so it applies to any action's output.
            Assert.True(pattern.Load("Type: \"contains\"; Value: \"error CS\"", out _));
            var stage = new StageRunner();
            // The pattern list is passed in the context's message-pattern slot.
            var context = new AgentStageSteppingContext(stage, stage.Root, stage.Build, null, null, null, null, stage, null, null, null, null,
                new List<MessagePattern> { pattern }, null, -1, Log.Write);

            // A line from MSBuild that contains "error CS" is graded as an Error.
            Assert.Equal(MessageStatusType.Error, context.SendLogMessage("Program.cs(3,1): error CS1002: ; expected", false, false, "MSBuild"));
        }

        /// <summary>
        /// A context that a derived class makes with the shorter constructor logs to the log it was given.
        /// </summary>
        [Fact]
        public void AContextMadeWithTheShorterConstructorLogsToItsLog()
        {
            var stage = new StageRunner();
            new ShortContext(stage).SendLogMessage(new Message(MessageStatusType.Information, "hello"));

            Assert.Equal(new[] { "hello" }, stage.Texts(MessageStatusType.Information));
        }

        private sealed class ShortContext : Continua.Stepping.SteppingContext
        {
            /// <summary>
            /// This uses the base constructor that takes the log, leaving the second argument null.
            /// </summary>
            public ShortContext(StageRunner stage) : base(stage, null, stage.Root, stage.Build) { }
            /// <summary>
            /// This derived context supplies HasWarnings as a plain auto-property.
            /// </summary>
            public override bool HasWarnings { get; set; }
        }
    }
}
