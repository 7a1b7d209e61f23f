using System;
using System.Collections.Generic;
using Continua.Modules.Builds.Actions;
using Continua.Stepping.Actions;
using Continua.Stepping.Common;
using Xunit;
using Action = Continua.Stepping.Common.Action;

namespace Continua.Tests.Actions
{
    public class ActionSerializerTests
    {
        /// <summary>
        /// Registers the actions of both assemblies once, before any test in this class runs, so
        /// that stored type names can bind to their built types.
        /// </summary>
        static ActionSerializerTests()
        {
            Continua.Stepping.ActionRegistration.Register();
            Continua.Modules.Builds.Actions.ActionRegistration.Register();
        }

        /// <summary>
        /// Depth-first: each action comes first, then its children, then its Next sibling. A null
        /// action yields nothing. Here the stage walks as If, LoadVariable, Else, ForEachFile,
        /// ExitLoop, ForEach, and so on.
        /// </summary>
        private static IEnumerable<Action> Walk(Action action)
        {
            for (; action != null; action = action.Next)
            {
                yield return action;
                if (action is IParent parent)
                    foreach (var child in Walk(parent.FirstChild))
                        yield return child;
            }
        }

        [Fact]
        public void AStagesJsonLoadsBackAsItsOwnActions()
        {
            var stage = new IfAction { Left = "%A%", FirstChild = new LoadVariableAction() };
            stage.Next = new ElseAction { FirstChild = new ForEachFileAction { FirstChild = new ExitLoopAction { Continue = true } } };
            stage.Next.Next = new ForEachAction { FirstChild = new ForEachDirectoryAction { FirstChild = new AcquireVariableLockAction { Next = new ReleaseVariableLockAction() } } };
            stage.Next.Next.Next = new TryAction { FirstChild = new FileCopyAction { Source = "src" }, Next = new CatchAction { FirstChild = new MSBuildAction { ProjectFile = "a.sln" } } };
            stage.Next.Next.Next.Next = new TransformConfigFileAction { SourceFile = "web.config" };

            var loaded = ActionSerializer.Deserialize(ActionSerializer.Serialize(stage));

            // Compares the types of the whole tree in walk order, so a lost, extra or reordered
            // action fails, not just a wrong root.
            Assert.Equal(Array.ConvertAll(new List<Action>(Walk(stage)).ToArray(), a => a.GetType()), Array.ConvertAll(new List<Action>(Walk(loaded)).ToArray(), a => a.GetType()));
            Assert.Equal("%A%", ((IfAction)loaded).Left);
            Assert.True(((ExitLoopAction)((IParent)((IParent)loaded.Next).FirstChild).FirstChild).Continue);
            Assert.Equal("web.config", ((TransformConfigFileAction)loaded.Next.Next.Next.Next).SourceFile);
        }

        /// <summary>
        /// A type name that is no longer built, whether in Continua or in a plug-in, is expected to
        /// load as PlaceholderAction instead of failing the load.
        /// </summary>
        [Theory]
        [InlineData("Continua.Modules.Builds.Actions.FileCopyAction, Continua.Modules.Builds.Actions", typeof(FileCopyAction))]
        [InlineData("Continua.Stepping.Actions.StopAction, Continua", typeof(StopAction))]
        [InlineData("Continua.Stepping.Actions.BeepAction, Continua", typeof(PlaceholderAction))]
        [InlineData("Some.Removed.Action, Some.PlugIn", typeof(PlaceholderAction))]
        public void StoredTypeNamesBindToTheBuiltTypesOrAPlaceholder(string typeName, Type expected)
        {
            // A minimal stored action: only the type name and Enabled, with no other properties.
            var loaded = ActionSerializer.Deserialize("{\"$type\":\"" + typeName + "\",\"Enabled\":true}");

            Assert.IsType(expected, loaded);
        }
    }
}
