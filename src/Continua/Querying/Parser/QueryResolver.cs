/*
 * Resolves the names in a query against two descriptor trees: one for objects, with their
 * properties and functions, and one for variable namespaces and variables. Each tree has a cursor,
 * and a successful lookup moves that cursor to the descriptor it found, so repeated Resolve calls
 * walk deeper (for example a namespace, then a variable inside it). Resolve tries the kind named
 * by the hint first, then falls back to the other kinds in a fixed order and rewrites the hint to
 * report what matched. Push and Pop save and restore only the object cursor, while Reset returns
 * both cursors to the roots and empties the stack.
 */
using System.Collections.Generic;
using Continua.Shared.Descriptors;
using Continua.Stepping.Querying;
using Continua.Stepping.Variables.Descriptors;

namespace Continua.Querying.Parser
{
  /// <summary>
  /// This class is a resolver for the query language. It resolves objects, namespaces and variables.
  /// </summary>
  public class QueryResolver : IResolver<QueryASTNodeType>
  {
    private readonly IDescriptor _rootObjectDescriptor;
    private readonly IDescriptor _rootNamespaceDescriptor;
    /// <summary>
    /// A null cursor means "at the root"; ResolveMember then searches the root descriptor instead.
    /// </summary>
    private IDescriptor _currentObjectDescriptor;
    private IDescriptor _currentNamespaceDescriptor;
    /// <summary>
    /// Holds saved object cursors only; the namespace cursor is never saved here.
    /// </summary>
    private readonly Stack<IDescriptor> _descriptorContextStack = new Stack<IDescriptor>();

    public QueryResolver(IDescriptor rootNamespaceDescriptor, IDescriptor rootObjectDescriptor)
    {
      _rootNamespaceDescriptor = rootNamespaceDescriptor;
      _rootObjectDescriptor = rootObjectDescriptor;
      // Starts both cursors at their roots so that the first lookup searches the root descriptors.
      Reset();
    }

    /// <summary>
    /// This method resets the 'context' of the resolver to the root descriptor.
    /// </summary>
    public void Reset()
    {
      _descriptorContextStack.Clear();
      ResetToRootNamespaceDescriptor();
      ResetToRootObjectDescriptor();
    }

    /// <summary>
    /// The hinted kind is tried first. After that, a VariableName hint may match a namespace, a
    /// function is tried once the object cursor has left the root, and then objects, namespaces and
    /// variables are tried, skipping the kind already tried through the hint. For example, with
    /// hint VariableName and a value naming a child namespace, the variable lookup fails, the
    /// namespace lookup succeeds, the namespace cursor moves and hint becomes Namespace.
    /// </summary>
    public bool Resolve(string value, ref QueryASTNodeType hint, out IDescriptor descriptor)
    {
      descriptor = null;

      if (ResolveOnHint(value, hint, ref descriptor))
      {
        return true;
      }

      // This runs before the function and object checks, so a name hinted as a variable resolves
      // to a sub-namespace in preference to an object member.
      if (hint == QueryASTNodeType.VariableName && ResolveVariableNamespace(value, out descriptor))
      {
        hint = QueryASTNodeType.Namespace;
        return true;
      }

      // The raw field is tested, not CurrentObjectDescriptor, so functions are only looked up
      // after an object has already been resolved.
      if (_currentObjectDescriptor != null && ResolveFunction(value, out descriptor))
      {
        hint = QueryASTNodeType.Function;
        return true;
      }

      if (hint != QueryASTNodeType.ObjectName && ResolveObjectName(value, out descriptor))
      {
        hint = QueryASTNodeType.ObjectName;
        return true;
      }

      if (hint != QueryASTNodeType.Namespace && ResolveVariableNamespace(value, out descriptor))
      {
        hint = QueryASTNodeType.Namespace;
        return true;
      }

      if (hint != QueryASTNodeType.VariableName && ResolveVariable(value, out descriptor))
      {
        hint = QueryASTNodeType.VariableName;
        return true;
      }

      return false;
    }

    /// <summary>
    /// A null cursor is reported as the root descriptor.
    /// </summary>
    public IDescriptor CurrentObjectDescriptor => _currentObjectDescriptor ?? _rootObjectDescriptor;
    public IDescriptor CurrentNamespaceDescriptor => _currentNamespaceDescriptor ?? _rootNamespaceDescriptor;

    public void Push()
    {
      // The raw field is pushed, possibly null, so that Pop can restore the "at root" state.
      _descriptorContextStack.Push(_currentObjectDescriptor);
    }

    public void Pop()
    {
      // Pop on an empty stack does nothing, and the namespace cursor is never touched.
      if (_descriptorContextStack.Count > 0)
      {
        _currentObjectDescriptor = _descriptorContextStack.Pop();
      }
    }

    public void ResetToRootObjectDescriptor()
    {
      _currentObjectDescriptor = null;
    }

    public void ResetToRootNamespaceDescriptor()
    {
      _currentNamespaceDescriptor = null;
    }

    private bool ResolveOnHint(string value, QueryASTNodeType hint, ref IDescriptor descriptor)
    {
      // Any other hint value (for example Source) resolves nothing here and leaves the fallbacks
      // in Resolve to do the work.
      switch (hint)
      {
        case QueryASTNodeType.Namespace:
          return ResolveVariableNamespace(value, out descriptor);

        case QueryASTNodeType.VariableName:
          return ResolveVariable(value, out descriptor);

        case QueryASTNodeType.Function:
          return ResolveFunction(value, out descriptor);

        case QueryASTNodeType.ObjectName:
          return ResolveObjectName(value, out descriptor);
      }

      return false;
    }

    /// <summary>
    /// Looks the value up under the cursor, or under the root when the cursor is null, and accepts
    /// the result only if it is a T. On success both the out value and the cursor become the found
    /// descriptor; on any failure the cursor is left unchanged and descriptor is null.
    /// </summary>
    private bool ResolveMember<T>(string value, IDescriptor rootDescriptor, ref IDescriptor currentDescriptor, out IDescriptor descriptor) where T : IDescriptor
    {
      descriptor = null;

      if (rootDescriptor == null)
      {
        return false;
      }

      if (!(currentDescriptor ?? rootDescriptor).TryGetMember(value, out var resolvedDescriptor))
      {
        return false;
      }

      if (!(resolvedDescriptor is T))
      {
        return false;
      }

      descriptor = resolvedDescriptor;
      currentDescriptor = resolvedDescriptor;
      return true;
    }

    private bool ResolveObjectName(string value, out IDescriptor descriptor)
    {
      // Property values are tried before plain objects; when the first type check fails, the
      // second call repeats the same member lookup.
      return ResolveMember<IPropertyValueDescriptor>(value, _rootObjectDescriptor, ref _currentObjectDescriptor, out descriptor) ||
             ResolveMember<IObjectDescriptor>(value, _rootObjectDescriptor, ref _currentObjectDescriptor, out descriptor);
    }

    private bool ResolveFunction(string value, out IDescriptor descriptor)
    {
      return ResolveMember<IFunctionDescriptor>(value, _rootObjectDescriptor, ref _currentObjectDescriptor, out descriptor);
    }

    private bool ResolveVariable(string value, out IDescriptor descriptor)
    {
      return ResolveMember<IVariableDescriptor>(value, _rootNamespaceDescriptor, ref _currentNamespaceDescriptor, out descriptor);
    }

    private bool ResolveVariableNamespace(string value, out IDescriptor descriptor)
    {
      return ResolveMember<INamespaceDescriptor>(value, _rootNamespaceDescriptor, ref _currentNamespaceDescriptor, out descriptor);
    }
  }
}
