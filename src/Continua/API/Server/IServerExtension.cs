/*
 * Defines the contract for a server extension: it describes itself through name, author,
 * description and a deprecation flag, and its Register method receives a load context that
 * provides logging and registers plug-in and action types.
 */
using Continua.API.PlugIns;

namespace Continua.API.Server {
	public interface IServerExtension {
		void Register(IServerExtensionLoadContext context);
		string ExtensionName { get; }
		string ExtensionAuthor { get; }
		string ExtensionDescription { get; }
		bool IsDeprecated { get; }
	}

	public interface IServerExtensionLoadContext {
		ISimpleLogger Log { get; }

		void RegisterPlugInType<TPlugin>(System.Type plugInType);

		void RegisterPlugInTypeRename<TPlugin>(System.Type plugInType, string oldName);

		void RegisterActionType<TAction>();
	}
}
