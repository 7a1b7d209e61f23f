/*
 * Reports a build moving from one state to another, carrying the build, the previous and new
 * states and a list of variables, and also counts as an IBuildSummaryChanged. The two states are
 * fixed at construction.
 */
using System.Collections.Generic;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Shared.Messaging;
using Continua.Variables.Common.DataTransferObjects;

namespace Continua.Modules.Builds
{
    public class BuildStateChangedMessage : IMessage, IBuildSummaryChanged
    {
        public BuildStateChangedMessage(BuildDTO build, BuildState previousState, BuildState newState, List<VariableDTO> variables)
        {
            Build = build;
            PreviousState = previousState;
            NewState = newState;
            Variables = variables;
        }

        public BuildDTO Build { get; set; }
        public BuildState PreviousState { get; }

        public BuildState NewState { get; }

        public List<VariableDTO> Variables { get; private set; }

        /// <summary>
        /// True only when both states match exactly, so IsTransition(a, b) is false whenever
        /// PreviousState is a but NewState is anything other than b.
        /// </summary>
        public bool IsTransition(BuildState from, BuildState to)
        {
            return PreviousState == from && NewState == to;
        }
    }
}
