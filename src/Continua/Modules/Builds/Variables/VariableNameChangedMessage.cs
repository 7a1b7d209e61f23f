/*
 * Message carrying a variable's old and new names with optional project and configuration ids;
 * UpdateVariable publishes it on a rename when references should follow, passing only the project
 * id.
 */
using System;
using Continua.Shared.Messaging;

namespace Continua.Modules.Builds.Variables
{
    public class VariableNameChangedMessage : IMessage
    {
        public VariableNameChangedMessage(string oldVariableName, string newVariableName, Guid? projectId = null, Guid? configurationId = null)
        {
            NewVariableName = newVariableName;
            OldVariableName = oldVariableName;
            ProjectId = projectId;
            ConfigurationId = configurationId;
        }

        public string NewVariableName { get; set; }
        public string OldVariableName { get; set; }
        public Guid? ProjectId { get; set; }
        public Guid? ConfigurationId { get; set; }
        public string ErrorMessage { get; set; }
        public int Retries { get; set; }
    }
}
