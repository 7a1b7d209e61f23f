/*
 * Defines the hooks an application supplies: registering services into an Autofac builder, acting
 * on the built container at start and stop, and handling unhandled exceptions.
 */
using Continua.Shared.Utils;
// ReSharper disable RedundantUsingDirective
using Autofac;
using System;
using Continua.Shared.Logging;
// ReSharper restore RedundantUsingDirective

namespace Continua.Shared.Application
{
  public interface IApplication : IApplicationState, IStoppable
  {
    void OnApplicationSetup(ContainerBuilder builder);

    void OnApplicationStart(IContainer container);

    void OnApplicationStop(IContainer container);

    void OnUnhandledException(object sender, UnhandledExceptionEventArgs e);
  }
}
