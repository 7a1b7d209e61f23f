/*
 * Makes the built-in step actions known to the generic action type registry and maps stored type
 * names onto them through the action serializer. Register has no state of its own and makes three
 * passes. It first maps one legacy name onto PlaceholderAction. It then registers seventeen action
 * types. Finally it adds one redirect per registered type, each with the "Continua" argument,
 * covering the same seventeen types in the same order.
 */
using Continua.Stepping.Actions;
using Continua.Stepping.Common;
using Continua.Shared.Extensibility;

namespace Continua.Stepping
{
  /// <summary>
  /// The class is static with one method, so nothing is registered until some caller invokes
  /// Register.
  /// </summary>
  public static class ActionRegistration
  {
    public static void Register()
    {
      // Block/Redirect any legacy actions
      ActionSerializer.Redirect<PlaceholderAction>("Continua", "Continua.Stepping.Actions.BeepAction");

      // Registers each built-in action type with the action type registry.
      TypeRegistry<Action>.Register<PlaceholderAction>();
      // A new built-in action needs both a Register line in this list and a matching Redirect line
      // in the list below, so that the two lists keep naming the same types.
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

      // Each action registered above gets a redirect for its full type name, so stored stages
      // load back as the real action rather than the placeholder.
      ActionSerializer.Redirect<PlaceholderAction>("Continua", "Continua.Stepping.Actions.PlaceholderAction");
      // Each string is "Continua.Stepping.Actions." followed by the generic argument's own type
      // name. Renaming or moving an action class therefore means changing its string here as well.
      ActionSerializer.Redirect<TryAction>("Continua", "Continua.Stepping.Actions.TryAction");
      ActionSerializer.Redirect<CatchAction>("Continua", "Continua.Stepping.Actions.CatchAction");
      ActionSerializer.Redirect<DelayAction>("Continua", "Continua.Stepping.Actions.DelayAction");
      ActionSerializer.Redirect<ElseAction>("Continua", "Continua.Stepping.Actions.ElseAction");
      ActionSerializer.Redirect<FinallyAction>("Continua", "Continua.Stepping.Actions.FinallyAction");
      ActionSerializer.Redirect<GroupAction>("Continua", "Continua.Stepping.Actions.GroupAction");
      ActionSerializer.Redirect<IfAction>("Continua", "Continua.Stepping.Actions.IfAction");
      ActionSerializer.Redirect<WhileAction>("Continua", "Continua.Stepping.Actions.WhileAction");
      ActionSerializer.Redirect<SetVariableAction>("Continua", "Continua.Stepping.Actions.SetVariableAction");
      ActionSerializer.Redirect<LoadVariableAction>("Continua", "Continua.Stepping.Actions.LoadVariableAction");
      ActionSerializer.Redirect<AcquireVariableLockAction>("Continua", "Continua.Stepping.Actions.AcquireVariableLockAction");
      ActionSerializer.Redirect<ReleaseVariableLockAction>("Continua", "Continua.Stepping.Actions.ReleaseVariableLockAction");
      ActionSerializer.Redirect<ForEachAction>("Continua", "Continua.Stepping.Actions.ForEachAction");
      ActionSerializer.Redirect<ForEachFileAction>("Continua", "Continua.Stepping.Actions.ForEachFileAction");
      ActionSerializer.Redirect<ForEachDirectoryAction>("Continua", "Continua.Stepping.Actions.ForEachDirectoryAction");
      ActionSerializer.Redirect<ExitLoopAction>("Continua", "Continua.Stepping.Actions.ExitLoopAction");
    }
  }
}
