using Continua.Common.Faults;
using Continua.Modules.Builds.Common.Faults;
using Continua.Properties;
using Continua.Shared.Exceptions;

namespace Continua.Modules.Builds.Triggers {
	/// <summary>
	/// A trigger that can be run against a trigger context; it returns a success flag.
	/// </summary>
	public interface IExecutableTriggerPlugin{
        bool Execute(TriggerExecutionContext context);
	}
}
