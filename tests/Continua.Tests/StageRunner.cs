using System;
using System.Collections.Generic;
using System.Linq;
using Continua.Modules.Builds.Agent;
using Continua.Modules.Builds.Agent.Context;
using Continua.Modules.Builds.API.Actions;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Shared.Descriptors;
using Continua.Shared.Logging;
using Continua.Shared.PropertyCollectors.DTO;
using Continua.Shared.Variables;
using Continua.Stepping;
using Continua.Stepping.Common;
using Action = Continua.Stepping.Common.Action;

namespace Continua.Tests
{
    /// <summary>
    /// Runs actions as the agent runs a stage: the agent's stepping context over a Build variable
    /// namespace (child of Configuration), driven by the stepping engine. The build log, which the
    /// agent sends to the server, is kept here instead; the workspace is a folder of its own. A test
    /// that reaches the server's callback passes one, with the build and stage it reports on.
    /// </summary>
    internal sealed class StageRunner : ISteppingLog, IAgentBuildHelper
    {
        public StageRunner(IAgentCallbackService callback = null, BuildDTO build = null, StageDTO stage = null)
        {
            WorkspacePath = ProgramRunner.NewFolder();
            Configuration = new VariableNamespace("Configuration");
            Build = new VariableNamespace("Build", Configuration);
            Root = new RootDescriptor();
            Context = new AgentStageSteppingContext(this, Root, Build, callback, build, null, stage, this,
                null, null, null, null, null, null, -1, Log.Write);
        }

        public RootDescriptor Root { get; }

        public VariableNamespace Configuration { get; }
        public VariableNamespace Build { get; }
        public AgentStageSteppingContext Context { get; }
        public List<Message> Messages { get; } = new List<Message>();
        public List<Metric> Metrics { get; } = new List<Metric>();
        public string WorkspacePath { get; }
        public IList<PropertyDTO> AgentProperties { get; } = new List<PropertyDTO>();

        public string Value(string name) => Build.Resolve(name).Value;

        public IEnumerable<string> Texts(MessageStatusType type) => Messages.Where(m => m.MessageType == type).Select(m => m.Text);

        /// <summary>
        /// Links the actions into one chain, as a stage holds them, and runs it.
        /// </summary>
        public SteppingResult Run(params Action[] actions)
        {
            for (var i = 1; i < actions.Length; i++)
                actions[i - 1].Next = actions[i];
            return new SteppingEngine<IBuildSteppingContext>(this, Context, Log.Write).RunFrom(actions[0]);
        }

        public Guid ExecutionId { get; } = Guid.NewGuid();
        public void OnMessage(Message message, bool beforeExecution = false, MessageLocationType location = MessageLocationType.Stage, bool processImmediately = false) => Messages.Add(message);
        public void OnMetric(Metric metric) => Metrics.Add(metric);
        public void OnActionBegin(LogAction action) { }
        public void OnActionComplete(LogAction action) { }
        public void OnFirstChildActionBegin(LogAction action) { }
        public void OnExecutionBegin(LogAction action, Execution execution) { }
        public void OnExecutionComplete(LogAction action, Execution execution) { }
        public void ProcessPending() { }
    }
}
