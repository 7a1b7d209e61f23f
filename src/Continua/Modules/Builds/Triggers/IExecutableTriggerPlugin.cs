/*
 * Trigger plugins run through Execute with a context and return a flag; CorrectedLastTriggeredTime
 * is nullable.
 */
using System;
using Continua.Modules.Builds.API.Triggers;
using Continua.Properties;
using Continua.Shared.Exceptions;

namespace Continua.Modules.Builds.Triggers {
	public interface IExecutableTriggerPlugin{
        bool Execute(ITriggerExecutionContext context);

        bool ExecuteAsynchronously { get; }

        DateTime? CorrectedLastTriggeredTime { get; }
	}
}
