/*
 * Defines the three lifecycle hooks that a hosted module receives from ModuleApplication.
 */
using Autofac;

namespace Continua.Shared.Application
{
	public interface IModule
	{
		void OnModuleSetup(ContainerBuilder builder);
		void OnModuleStart(IContainer container);
		void OnModuleStop(IContainer container);
	}
}
