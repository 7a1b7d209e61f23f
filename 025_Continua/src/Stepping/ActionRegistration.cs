using Continua.Stepping.Actions;
using Continua.Stepping.Common;
using Continua.Shared.Extensibility;

namespace Continua.Stepping
{
  public static class ActionRegistration
  {
    public static void Register()
    {
      // Block/Redirect any legacy actions
      ActionSerializer.Redirect<PlaceholderAction>("Continua", "Continua.Stepping.Actions.BeepAction");

      // Registers each built-in action type with the action type registry.
      TypeRegistry<Action>.Register<PlaceholderAction>();
      TypeRegistry<Action>.Register<TryAction>();
      TypeRegistry<Action>.Register<CatchAction>();
      TypeRegistry<Action>.Register<DelayAction>();
      TypeRegistry<Action>.Register<ElseAction>();
      TypeRegistry<Action>.Register<FinallyAction>();
      TypeRegistry<Action>.Register<GroupAction>();
      TypeRegistry<Action>.Register<IfAction>();
      TypeRegistry<Action>.Register<WhileAction>();
      TypeRegistry<Action>.Register<SetVariableAction>();
      TypeRegistry<Action>.Register<LoadVariableAction>();
      TypeRegistry<Action>.Register<AcquireVariableLockAction>();
      TypeRegistry<Action>.Register<ReleaseVariableLockAction>();
      TypeRegistry<Action>.Register<ForEachAction>();
      TypeRegistry<Action>.Register<ForEachFileAction>();
      TypeRegistry<Action>.Register<ForEachDirectoryAction>();
      TypeRegistry<Action>.Register<ExitLoopAction>();

      // Only these ten actions get a redirect for their full type name; the variable lock, load
      // variable, loop and exit actions registered above have none here.
      ActionSerializer.Redirect<PlaceholderAction>("Continua", "Continua.Stepping.Actions.PlaceholderAction");
      ActionSerializer.Redirect<TryAction>("Continua", "Continua.Stepping.Actions.TryAction");
      ActionSerializer.Redirect<CatchAction>("Continua", "Continua.Stepping.Actions.CatchAction");
      ActionSerializer.Redirect<DelayAction>("Continua", "Continua.Stepping.Actions.DelayAction");
      ActionSerializer.Redirect<ElseAction>("Continua", "Continua.Stepping.Actions.ElseAction");
      ActionSerializer.Redirect<FinallyAction>("Continua", "Continua.Stepping.Actions.FinallyAction");
      ActionSerializer.Redirect<GroupAction>("Continua", "Continua.Stepping.Actions.GroupAction");
      ActionSerializer.Redirect<IfAction>("Continua", "Continua.Stepping.Actions.IfAction");
      ActionSerializer.Redirect<WhileAction>("Continua", "Continua.Stepping.Actions.WhileAction");
      ActionSerializer.Redirect<SetVariableAction>("Continua", "Continua.Stepping.Actions.SetVariableAction");
    }
  }
}
