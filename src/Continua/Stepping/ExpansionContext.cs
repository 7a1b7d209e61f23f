/*
 * Expands $$-delimited variable references in step property strings, using a variable namespace
 * and a root object descriptor, and also validates expressions and variable assignments. Each
 * expand or validate call builds a fresh namespace descriptor and QueryExpansionEngine, so nothing
 * carries over from one call to the next. The VariableSetter built in the constructor is reused
 * for assignment checks and variable lookups. The single-string methods wrap failures in a
 * SteppingException that names the property and the value, and the array methods call them once
 * per element and split each result into lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Continua.Querying;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Variables;
using Continua.Stepping.Common;
using Continua.Stepping.Variables;
using Continua.Stepping.Variables.Descriptors;
using ExceptionExtensions = Continua.Shared.Exceptions.ExceptionExtensions;

namespace Continua.Stepping
{
  /// <summary>
  /// Class with members related to expansion.
  /// Expansion means converting references to variables, like
  /// <blah>$$Global::Foo$$</blah>, with a value fetched from a variable namespace.
  /// </summary>
  public class ExpansionContext : IExpansionContext
  {
    private readonly Shared.Descriptors.Descriptor _rootDescriptor;
    private readonly VariableNamespace _variableNamespace;
    private readonly VariableSetter _variableSetter;

    /// <summary>
    /// Leaves every field null.
    /// </summary>
    public ExpansionContext()
    {
    }

    public ExpansionContext(Shared.Descriptors.Descriptor rootDescriptor, VariableNamespace variableNamespace)
    {
      _rootDescriptor  = rootDescriptor;
      _variableNamespace = variableNamespace;
      _variableSetter = new VariableSetter(variableNamespace);
    }

    public MaskedString ExpandStringWithMask(string value, string propertyName = null)
    {
      try
      {
        MaskedString result = new MaskedString {
          Value = value,
          MaskedValue = string.Empty
        };
        // Both engines share one namespace descriptor and differ only in the fourth constructor
        // argument; the one stored as maskedExpansionEngine supplies MaskedValue.
        INamespaceDescriptor namespaceDescriptor = NamespaceDescriptor.NewFromNamespace(_variableNamespace, true);
        QueryExpansionEngine valueExpansionEngine = new QueryExpansionEngine(namespaceDescriptor, _rootDescriptor, null, false, true);
        QueryExpansionEngine maskedExpansionEngine = new QueryExpansionEngine(namespaceDescriptor, _rootDescriptor, null, true, true);

        var maskedValue = maskedExpansionEngine.Expand(value);
        var valueResult = valueExpansionEngine.Expand(value);
        // If value expansion returns null, Value stays as the input string and MaskedValue stays
        // empty.
        if (valueResult != null)
        {
          result.Value = valueResult.ToString();
          // When the masked result has no value, the plain expanded text is used as the masked
          // text.
          result.MaskedValue = maskedValue.GetValue()?.ToString() ?? valueResult.ToString();
        }
        
        
        return result;
      }
      catch (Exception ex)
      {
        var identifier = propertyName == null ? "value" : "property " + propertyName + " with value";
        // A ContinuaException's message is shown as it is, and any other exception is shown in
        // detailed form. With propertyName "Path" the result reads "Could not expand property Path
        // with value '...'. ...".
        string message = ex is ContinuaException ? ex.Message : ExceptionExtensions.ToDetailedString(ex);
        throw new SteppingException($"Could not expand {identifier} '{value}'. {message}");
      }
    }

    /// <summary>Validates a set variable action and returns whether it is valid and the warning or error messages.
    ///</summary>
    /// <param name="name">The name of the variable to be set</param>
    /// <param name="value">The value to set</param>
    /// <param name="appendOrIncrement">Whether to append or increment the value</param>
    /// <param name="regExPattern">Replace pattern to update</param>
    /// <param name="settingServerVariable">Whether we are setting a site variable.</param>
    /// <returns>True/False, and the Warning/Error messages</returns>
    public (bool, string) ValidateSetVariableValues(string name, string value, bool settingServerVariable = false, bool appendOrIncrement = false, string regExPattern = null)
    {
      var isValid = _variableSetter.ValidateVariableValues(name, value, settingServerVariable, appendOrIncrement, regExPattern);
      // All setter messages are joined into one newline-separated string.
      string messages = string.Join(Environment.NewLine, _variableSetter.ErrorOrWarningMessages.Select(m => m.Text).ToArray());
      return (isValid, messages);
    }

    public string ExpandSafeString(string value, string propertyName = null)
    {
      try
      {
        var expansionEngine = new QueryExpansionEngine(NamespaceDescriptor.NewFromNamespace(_variableNamespace, true), _rootDescriptor, null, false, true);
        var result = expansionEngine.Expand(value);
        if (result != null)
        {
          return result.ToString();
        }
        // A null expansion result returns the input unchanged.
        return value;
      }
      catch (Exception ex)
      {
        var identifier = propertyName == null ? "value" : "property " + propertyName + " with value";
        string message = ex is ContinuaException ? ex.Message : ExceptionExtensions.ToDetailedString(ex);
        throw new SteppingException($"Could not expand {identifier} '{value}'. {message}");
      }
    }

    public MaskedString[] ExpandStringsWithMask(string[] values, string propertyName = null)
    {
      // Prefixes the name so that errors read, for example, "property line of Path with value".
      propertyName = (propertyName != null) ? $"line of {propertyName}" : propertyName;
      if (values == null)
      {
        // A null array yields an empty array rather than an error.
        return new MaskedString[0];
      }

      var list = new List<MaskedString>();

      foreach (var str in values)
      {
        MaskedString maskedString = ExpandStringWithMask(str, propertyName);
        // Splits on CR and LF and drops empty pieces, so "a\r\nb" gives ["a","b"] and blank lines
        // disappear.
        var splitValues = maskedString.Value.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
        var splitMaskedValues = maskedString.MaskedValue.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);

        for (var i = 0; i < splitValues.Length; i++)
        {
          var result = new MaskedString();
          result.Value = splitValues[i];
          // Masked lines pair with value lines by index. Missing masked lines reuse the last
          // masked line, and a fixed placeholder is used when there are none; for example, 3 value
          // lines and 1 masked line give that masked line three times. Extra masked lines are
          // dropped.
          result.MaskedValue = splitMaskedValues.Length > i ? splitMaskedValues[i] : splitMaskedValues.Length != 0 ? splitMaskedValues[splitMaskedValues.Length - 1] : "**********";
          list.Add(result);
        }
      }
      return list.ToArray();
    }

    public string[] ExpandSafeStrings(string[] values, string propertyName = null)
    {
      propertyName = (propertyName != null) ? $"line of {propertyName}" : propertyName;
      if (values == null)
      {
        return new string[0];
      }

      var list = new List<string>();

      foreach (var str in values)
      {
        var expandedValue = ExpandSafeString(str, propertyName);
        // Uses the same CR/LF split, so one input can produce several output lines or none.
        foreach (var line in expandedValue.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
          list.Add(line);
      }
      return list.ToArray();
    }

    public (bool, string) ValidateExpression(string text)
    {
      try
      {
        // Blank text and text that is not an expression count as valid with a null message, and no
        // engine is built.
        if (string.IsNullOrWhiteSpace(text) || !text.IsExpression())
        {
          return (true, null);
        }

        var expansionEngine = new QueryExpansionEngine(NamespaceDescriptor.NewFromNamespace(_variableNamespace, true), _rootDescriptor, null, false, true);
        var isValid = expansionEngine.ValidateExpression(text, out var message);
        return (isValid, message);
      }
      catch (Exception ex)
      {
        // Exceptions become an invalid result with a message instead of being thrown.
        return (false, $"An error occurred while validating '{text}': {ex.Message}");
      }
    }

    public string ResolveVariableNameSpace(string variableName)
    {
      // Returns null when the setter cannot resolve the name; otherwise returns the name of the
      // variable's namespace, which is also null when there is no namespace.
      if (!_variableSetter.TryResolveVariable(variableName, out var resolvedVariable))
      {
        return null;
      }

      return resolvedVariable?.Namespace?.Name;
    }
  }
}
